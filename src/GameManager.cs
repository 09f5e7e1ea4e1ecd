/*
 * Runs a two-player card game in which each side has three lanes of armies and three keeps, and
 * switches menu screens by adding and destroying UI components on its own GameObject. Offline, the
 * public actions check their inputs, return a message on failure or null on success, change the
 * two PlayerState objects, add to the log, queue animation events and raise OnStateChanged.
 * Online, ExecuteAction sends the action to the server, and OnServerStateReceived replaces the
 * local state with each snapshot the server sends. A turn moves through Draw, Upkeep, Attack,
 * Block, Damage, Build and End, and AutoSkipPhases passes over any of these that need no input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelraVex.UI;
using MelraVex.Network;

namespace MelraVex
{
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this to the first GameManager that wakes, so every screen and system that
        /// reaches the game through Instance reads and changes the same players, phase and log.
        /// </summary>
        public static GameManager Instance { get; private set; }

        // Game mode
        public enum GameMode { Offline, Online }
        /// <summary>
        /// Offline runs every rule locally. Online leaves the rules to the server. CleanupUI sets
        /// this back to Offline, so any screen change ends online mode.
        /// </summary>
        public GameMode mode = GameMode.Offline;
        /// <summary>
        /// Set only while an online match exists. StartOnlineGame creates it, and CleanupUI
        /// disconnects it, destroys it and sets it back to null. ExecuteAction checks both this
        /// field and mode before sending anything.
        /// </summary>
        public OnlineGameManager onlineGame;

        // Player states
        public PlayerState player1;
        /// <summary>
        /// Replaced wholesale by InitializeGame, by StartOnlineGame and by every server snapshot,
        /// so code that keeps a reference to an old PlayerState keeps reading stale data.
        /// </summary>
        public PlayerState player2;
        /// <summary>
        /// CurrentPlayer, OpposingPlayer and GetPlayer map 1 to player1 and any other number to
        /// player2, so values other than 1 or 2 select player2.
        /// </summary>
        public int currentPlayer = 1; // 1 or 2
        /// <summary>
        /// Shared round counter. SwitchPlayer raises it only when the turn passes back to player 1,
        /// so successive turns read rounds 1, 1, 2, 2, 3 and so on. Player 1 skips the draw only on
        /// round 1.
        /// </summary>
        public int turnNumber = 1;
        public GamePhase phase = GamePhase.Draw;

        // Combat
        public List<AttackerInfo> pendingAttackers = new List<AttackerInfo>();

        // Win condition
        public int? winner = null;

        // Game log
        public List<string> log = new List<string>();

        // Event system
        public event Action OnStateChanged;

        // Combat resolved flag
        public bool combatResolved = false;

        // Test mode
        public bool testMode = false;

        // Toast notifications
        public ToastUI toast;

        // Local player number for online play (1 or 2)
        public int myPlayerNum = 1;

        /// <summary>
        /// Singleton guard. The first manager claims Instance, and any later one destroys its whole
        /// GameObject together with every component on it, so a second manager never handles
        /// events.
        /// </summary>
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Toast and escape menu are added only when missing. CleanupUI never removes them, so they
        /// stay attached across every screen change and are never duplicated. The login screen is
        /// always the first screen shown.
        /// </summary>
        void Start()
        {
            if (GetComponent<ToastUI>() == null) gameObject.AddComponent<ToastUI>();
            if (GetComponent<EscapeMenuUI>() == null) gameObject.AddComponent<EscapeMenuUI>();
            ShowLogin();
        }

        /// <summary>
        /// Each Show method first calls CleanupUI, so only one screen component is attached at a
        /// time. CleanupUI also ends any online session, so moving to a menu leaves an online game.
        /// </summary>
        public void ShowLogin()
        {
            CleanupUI();
            gameObject.AddComponent<LoginUI>();
        }

        public void ShowMainMenu()
        {
            CleanupUI();
            gameObject.AddComponent<MainMenuUI>();
        }

        public void ShowLobby()
        {
            CleanupUI();
            gameObject.AddComponent<LobbyUI>();
        }

        public void ShowDeckBuilder()
        {
            CleanupUI();
            gameObject.AddComponent<DeckBuilderUI>();
        }

        public void ShowDeckSelection()
        {
            CleanupUI();
            gameObject.AddComponent<DeckSelectionUI>();
        }

        /// <summary>
        /// Removes each known screen component and the lobby manager, tears down any online session
        /// and resets mode to Offline. Unity's Destroy takes effect at the end of the frame, so the
        /// old screen can still run during the frame in which the new one is added.
        /// </summary>
        private void CleanupUI()
        {
            var loginUI = GetComponent<LoginUI>();
            if (loginUI != null) Destroy(loginUI);

            var registerUI = GetComponent<RegisterUI>();
            if (registerUI != null) Destroy(registerUI);

            var mainMenu = GetComponent<MainMenuUI>();
            if (mainMenu != null) Destroy(mainMenu);

            var lobby = GetComponent<LobbyUI>();
            if (lobby != null) Destroy(lobby);

            var lobbyManager = GetComponent<LobbyManager>();
            if (lobbyManager != null) Destroy(lobbyManager);

            var deckBuilder = GetComponent<DeckBuilderUI>();
            if (deckBuilder != null) Destroy(deckBuilder);

            var deckSel = GetComponent<DeckSelectionUI>();
            if (deckSel != null) Destroy(deckSel);

            // The session is disconnected before its component is destroyed, and the field is then
            // cleared. After that, ExecuteAction runs the local action and OnServerStateReceived
            // returns at once if it is still called.
            if (onlineGame != null)
            {
                onlineGame.Disconnect();
                Destroy(onlineGame);
                onlineGame = null;
            }
            mode = GameMode.Offline;

            // Kill overlay canvases
            var overlays = FindObjectsOfType<Canvas>();
            // Removes overlay canvases that screens left behind. These are active canvases with a
            // sorting order of 10 or more, other than the three named persistent canvases. A
            // canvas with order 9 or lower, or one of those three names, is kept.
            foreach (var canvas in overlays)
            {
                if (canvas.sortingOrder >= 10 && canvas.name != "GameCanvas" 
                    && canvas.name != "EscapeMenuCanvas" && canvas.name != "ToastCanvas")
                {
                    Destroy(canvas.gameObject);
                }
            }
        }

        /// <summary>
        /// Offline start with default decks for both players. InitializeGame does the setup, and
        /// BoardBuilder is added only if absent, so later games reuse the existing board builder.
        /// </summary>
        public void StartGame(bool isTestMode)
        {
            testMode = isTestMode;
            InitializeGame();

            if (GetComponent<BoardBuilder>() == null)
            {
                gameObject.AddComponent<BoardBuilder>();
            }
        }

        /// <summary>
        /// Offline start with chosen decks. A null or invalid deck falls back to the default deck
        /// and the default keep set for that player only, so one custom deck and one default deck
        /// can be mixed.
        /// </summary>
        public void StartGame(bool isTestMode, DeckData p1Deck, DeckData p2Deck)
        {
            testMode = isTestMode;
            InitializeGame(p1Deck, p2Deck);

            if (GetComponent<BoardBuilder>() == null)
            {
                gameObject.AddComponent<BoardBuilder>();
            }
        }

        /// Start an online game. Player 1 = server player 1, Player 2 = server player 2.
        public void StartOnlineGame(int gameId)
        {
            // CleanupUI also tears down any earlier online session before the new one is created.
            // It sets mode to Offline, which the next line overrides.
            CleanupUI();
            mode = GameMode.Online;

            // Create empty local state - real state arrives from server
            player1 = new PlayerState("Player 1", 1);
            // Each player gets three null keep cards, one per lane, as an empty keep set until the
            // first server snapshot replaces both players.
            player2 = new PlayerState("Player 2", 2);
            player1.SetKeeps(new List<CardData> { null, null, null });
            player2.SetKeeps(new List<CardData> { null, null, null });

            // Resets the same turn fields as InitializeGame, but shuffles and draws nothing. The
            // first snapshot from the server overwrites all of these fields.
            currentPlayer = 1;
            phase = GamePhase.Draw;
            turnNumber = 1;
            winner = null;
            pendingAttackers = new List<AttackerInfo>();
            combatResolved = false;
            log.Clear();

            // The session component is attached to this GameObject, so CleanupUI can find and
            // destroy it. MyPlayerNum 0 marks the seat as unknown until OnServerStateReceived
            // works it out from the first snapshot.
            onlineGame = gameObject.AddComponent<OnlineGameManager>();
            onlineGame.MyPlayerNum = 0; // temp; determined after first state
            // Handlers are subscribed before Connect, so events that Connect raises reach them.
            // Errors and the opponent leaving or returning only log and show a toast if one is
            // set, and none of them change the game state.
            onlineGame.OnStateUpdated += OnServerStateReceived;
            onlineGame.OnGameError += (err) => { Debug.LogWarning("[Online] " + err); toast?.Show(err); };
            onlineGame.OnOpponentDisconnected += () =>
                { Debug.Log("[Online] Opponent disconnected."); toast?.Show("Opponent disconnected."); };
            onlineGame.OnOpponentReconnected += () =>
                { Debug.Log("[Online] Opponent reconnected."); toast?.Show("Opponent reconnected."); };
            onlineGame.Connect(gameId);

            if (GetComponent<BoardBuilder>() == null)
            {
                gameObject.AddComponent<BoardBuilder>();
            }
        }

        /// Called when server sends updated game state during online play.
        private void OnServerStateReceived()
        {
            // Returns early for callbacks that arrive after CleanupUI has cleared the session, or
            // before any state exists.
            if (onlineGame == null || onlineGame.CurrentState == null) return;
            var ss = onlineGame.CurrentState;

            // Determine which player we are (once)
            if (onlineGame.MyPlayerNum == 0)
            {
                // Seat detection runs only while MyPlayerNum is 0, so the first usable snapshot
                // fixes the seat. If player 1's first hand card is hidden and player 2's is not,
                // we are player 2. Every other case is player 1, including both hands empty or
                // both hidden. Example: p1 [hidden], p2 [visible] gives 2, while p1 empty and p2
                // [visible] gives 1.
                var p1Hand = ss.players?.GetValueOrDefault("1")?.hand;
                var p2Hand = ss.players?.GetValueOrDefault("2")?.hand;
                bool p1Hidden = p1Hand != null && p1Hand.Count > 0 && p1Hand[0].hidden;
                bool p2Hidden = p2Hand != null && p2Hand.Count > 0 && p2Hand[0].hidden;
                if (p1Hidden && !p2Hidden)
                    onlineGame.MyPlayerNum = 2; // player 1's hand is hidden from us
                else
                    onlineGame.MyPlayerNum = 1;
            }
            // Copied into the public field that IsMyTurn and CanIBlock compare against, so those
            // checks do not need the session component.
            myPlayerNum = onlineGame.MyPlayerNum;

            // Convert server state → local objects
            var (newPlayer1, newPlayer2) = StateConverter.ConvertPlayers(ss, myPlayerNum);

            // New PlayerState and CardInstance objects replace the old ones on every snapshot. Any
            // UI that holds an army or player reference has to look it up again after
            // OnStateChanged.
            player1 = newPlayer1;
            player2 = newPlayer2;
            currentPlayer = ss.current_player;
            phase = StateConverter.ParsePhase(ss.phase);
            turnNumber = ss.turn_number;
            winner = ss.winner;
            combatResolved = ss.combat_resolved;

            // Convert pending attackers (use current player's lanes for army lookups)
            var curPS = ss.current_player == 1 ? player1 : player2;
            // Attackers belong to the player whose turn it is, so they are rebuilt against that
            // player's newly converted lanes. This makes AttackerInfo point at the new
            // CardInstance objects, not the discarded ones.
            pendingAttackers = StateConverter.ConvertAttackers(ss.pending_attackers, curPS);

            // Log from server
            if (ss.log != null)
            {
                // The log is replaced only when the snapshot carries one. A null log keeps the
                // previous entries rather than clearing them.
                log.Clear();
                log.AddRange(ss.log);
            }

            NotifyChanged();
        }

        /// Send an action to the server (online) or execute locally (offline/test).
        public void ExecuteAction(string serverAction, Dictionary<string, object> data, 
                                  Action localAction)
        {
            // Online, the local delegate never runs. The change shows up only after the server
            // sends new state through OnServerStateReceived. With mode Online but no session
            // object, the local action runs instead.
            if (mode == GameMode.Online && onlineGame != null)
            {
                onlineGame.SendAction(serverAction, data);
                // State will be updated via OnServerStateReceived
            }
            else
            {
                localAction?.Invoke();
            }
        }

        /// Returns true if it's our turn to act.
        public bool IsMyTurn(int actingPlayerNum)
        {
            // Offline, both players share one device, so any player may act. Online, only the seat
            // worked out from the first snapshot may act.
            if (mode == GameMode.Offline) return true;
            return actingPlayerNum == myPlayerNum;
        }

        /// Returns true if we can block (defender role).
        public bool CanIBlock(int defenderPlayerNum)
        {
            // Same rule as IsMyTurn, applied to the defending side during blocks.
            if (mode == GameMode.Offline) return true;
            return defenderPlayerNum == myPlayerNum;
        }

        // === Helper Properties ===

        public PlayerState CurrentPlayer => currentPlayer == 1 ? player1 : player2;
        public PlayerState OpposingPlayer => currentPlayer == 1 ? player2 : player1;

        /// <summary>
        /// Any number other than 1 returns player2, including 0 or 3. Callers are expected to pass
        /// 1 or 2.
        /// </summary>
        public PlayerState GetPlayer(int num) => num == 1 ? player1 : player2;

        // === Initialization ===

        public void InitializeGame(DeckData p1Deck = null, DeckData p2Deck = null)
        {
            // New PlayerState objects drop every earlier hand, lane, keep and graveyard. Each
            // player's deck and keep set are chosen by the same null/IsValid test, so a player
            // gets both custom parts or both default parts.
            player1 = new PlayerState("Player 1", 1);
            player2 = new PlayerState("Player 2", 2);

            // Use custom deck if provided, otherwise the default deck
            player1.deck = (p1Deck != null && p1Deck.IsValid)
                ? DeckStorage.ResolveDeck(p1Deck)
                : CardDatabase.CreateDeck();
            player2.deck = (p2Deck != null && p2Deck.IsValid)
                ? DeckStorage.ResolveDeck(p2Deck)
                : CardDatabase.CreateDeck();

            player1.SetKeeps(p1Deck != null && p1Deck.IsValid
                ? DeckStorage.ResolveKeeps(p1Deck)
                : CardDatabase.CreateKeepSet());
            player2.SetKeeps(p2Deck != null && p2Deck.IsValid
                ? DeckStorage.ResolveKeeps(p2Deck)
                : CardDatabase.CreateKeepSet());

            // Both decks are shuffled before the opening hands are drawn, so the hands come from
            // the shuffled order.
            player1.ShuffleDeck();
            player2.ShuffleDeck();

            player1.DrawStartingHand();
            player2.DrawStartingHand();

            currentPlayer = 1;
            phase = GamePhase.Draw;
            turnNumber = 1;
            winner = null;
            pendingAttackers.Clear();
            combatResolved = false;
            log.Clear();

            AddLog("Game started! Player 1's turn.");
            // On round 1 player 1 skips the draw, and AutoSkipPhases then turns Draw into Upkeep
            // with its untap and auto effects. Play therefore begins in Upkeep, and listeners are
            // told once at the end.
            ExecuteDrawPhase();
            AutoSkipPhases();
            NotifyChanged();
        }

        /// <summary>
        /// Every game message goes to the on-screen log list and also to the Unity console with a
        /// fixed prefix.
        /// </summary>
        private void AddLog(string msg)
        {
            log.Add(msg);
            Debug.Log($"[Keeps] {msg}");
        }

        public void NotifyChanged()
        {
            OnStateChanged?.Invoke();
        }

        /// <summary>
        /// Emit a game event to the animation manager.
        /// </summary>
        private void EmitEvent(Animation.GameEvent evt)
        {
            // If no AnimationManager exists, the event is dropped, so none of the rules here wait
            // on animations.
            Animation.AnimationManager.Instance?.EnqueueEvent(evt);
        }

        // === Phase Management ===

        private void ExecuteDrawPhase()
        {
            // Only the first player's first turn skips the draw. On every other turn a null draw
            // is taken as an empty deck and makes the other player the winner.
            if (turnNumber == 1 && currentPlayer == 1)
            {
                AddLog("Turn 1: Player 1 does not draw.");
                return;
            }

            var player = CurrentPlayer;
            var card = player.DrawCard();
            if (card != null)
            {
                EmitEvent(new Animation.GameEvent
                {
                    type = Animation.GameEventType.CardDrawn,
                    playerNum = currentPlayer,
                    card = card
                });
                AddLog($"{player.name} draws: {card.name}");
            }
            else
            {
                AddLog($"{player.name} cannot draw - deck empty!");
                // Example: player 2 draws from an empty deck, so winner becomes 1. From then on
                // AdvancePhase returns "Game is over." and makes no more phase changes.
                winner = currentPlayer == 1 ? 2 : 1;
            }
        }

        private void ExecuteUpkeepPhase()
        {
            // Untaps every resource and empties the mana pool. The slots still untapped afterwards
            // are counted only for the log message. Auto upkeep keep effects run last, so they act
            // on the fresh untapped state, and their messages follow the resource line.
            var player = CurrentPlayer;
            player.UntapAllResources();
            player.ResetManaPool();

            int untapped = 0;
            foreach (var slot in player.resources)
            {
                if (!slot.tapped)
                    untapped++;
            }
            if (untapped > 0)
                AddLog($"{player.name}: {untapped} resources ready.");

            // Execute auto keep abilities
            var autoLogs = KeepEffects.ExecuteAutoUpkeepEffects(player);
            // KeepEffects returns its messages rather than logging them, so they go through AddLog
            // and reach both the log list and the console.
            foreach (var msg in autoLogs)
                AddLog(msg);
        }

        public string AdvancePhase()
        {
            // Each call moves one phase forward and runs that phase's entry work. AutoSkipPhases
            // may then move further before listeners are told. Once a winner exists, the phase no
            // longer changes.
            if (winner.HasValue)
                return "Game is over.";

            switch (phase)
            {
                case GamePhase.Draw:
                    phase = GamePhase.Upkeep;
                    ExecuteUpkeepPhase();
                    break;

                // Entering Attack starts a fresh combat. Attackers from an earlier turn are
                // cleared and combatResolved is reset, so DoResolveCombat can run again this turn.
                case GamePhase.Upkeep:
                    phase = GamePhase.Attack;
                    pendingAttackers.Clear();
                    combatResolved = false;
                    break;

                case GamePhase.Attack:
                    phase = GamePhase.Block;
                    break;

                case GamePhase.Block:
                    phase = GamePhase.Damage;
                    break;

                // Combat is resolved here only if attackers remain and no earlier call has
                // resolved it. With no attackers, play moves straight to Build.
                case GamePhase.Damage:
                    if (pendingAttackers.Count > 0 && !combatResolved)
                    {
                        DoResolveCombat();
                    }
                    phase = GamePhase.Build;
                    break;

                case GamePhase.Build:
                    phase = GamePhase.End;
                    ExecuteEndPhase();
                    break;

                // End hands the turn over. SwitchPlayer sets phase back to Draw and draws for the
                // new player, and AutoSkipPhases below then moves that Draw on to Upkeep.
                case GamePhase.End:
                    SwitchPlayer();
                    break;
            }

            // This event and log line describe the phase reached by the switch above. Any further
            // steps taken by AutoSkipPhases produce their own events.
            EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.PhaseChanged, playerNum = currentPlayer, toPhase = phase });
            AddLog($"Phase: {ColorUtil.PhaseNames[phase.ToString()]} ({CurrentPlayer.name}, Round {turnNumber})");
            // Auto-skip attack/block/damage if skipping conditions met
            AutoSkipPhases();
            NotifyChanged();
            return null;
        }

        /// Auto-advance past Attack/Block/Damage if there are no attackers.
        /// Also auto-advance past End if turn switch pending.
        private void AutoSkipPhases()
        {
            // The player is captured before any phase change. The End branch switches turns, which
            // is why that branch reads CurrentPlayer again rather than this variable.
            var player = CurrentPlayer;

            // If entering Draw phase (after player switch), auto-advance to Upkeep
            if (phase == GamePhase.Draw)
            {
                // Draw never waits for input. It becomes Upkeep at once, the upkeep effects run,
                // and the method stops because Upkeep needs player decisions.
                phase = GamePhase.Upkeep;
                ExecuteUpkeepPhase();
                EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.PhaseChanged, playerNum = currentPlayer, toPhase = phase });
                AddLog($"Phase: {ColorUtil.PhaseNames[phase.ToString()]} ({player.name}, Round {turnNumber})");
                return;
            }

            // If End phase and we're about to switch, do it now
            if (phase == GamePhase.End)
            {
                // End never waits either. The turn passes to the other player and the method calls
                // itself, which reaches the Draw branch and lands the new player in Upkeep.
                // Example: player 2 leaves Build on round 1, goes to End, the turn switches to
                // player 1 on round 2, the card is drawn, and play stops in Upkeep.
                SwitchPlayer();
                EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.PhaseChanged, playerNum = currentPlayer, toPhase = phase });
                AddLog($"Phase: {ColorUtil.PhaseNames[phase.ToString()]} ({CurrentPlayer.name}, Round {turnNumber})");
                AutoSkipPhases();
                return;
            }

            // Attack phase auto-skip: no armies ready to attack at all?
            if (phase == GamePhase.Attack)
            {
                // Attack is skipped straight to Build when no army of the active player is free of
                // exhaustion. The break only leaves the inner loop, which is harmless because the
                // flag stays true for the rest of the scan.
                bool hasReadyArmies = false;
                foreach (var lane in player.lanes)
                    foreach (var army in lane)
                        if (!army.isExhausted) { hasReadyArmies = true; break; }
                if (!hasReadyArmies)
                {
                    AddLog("No attackable armies - skipping combat phases.");
                    phase = GamePhase.Build;
                    EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.PhaseChanged, playerNum = currentPlayer, toPhase = phase });
                    AddLog($"Phase: {ColorUtil.PhaseNames[phase.ToString()]} ({player.name}, Round {turnNumber})");
                    return;
                }
            }

            // Block phase auto-skip: no attackers? Or no blockers available at all?
            if (phase == GamePhase.Block)
            {
                // With no declared attackers, both Block and Damage are skipped.
                if (pendingAttackers.Count == 0)
                {
                    AddLog("No attackers - skipping block/damage phase.");
                    phase = GamePhase.Build;
                    EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.PhaseChanged, playerNum = currentPlayer, toPhase = phase });
                    AddLog($"Phase: {ColorUtil.PhaseNames[phase.ToString()]} ({player.name}, Round {turnNumber})");
                    return;
                }
                // Check if defender has any non-exhausted armies in attack lanes
                PlayerState defender = OpposingPlayer;
                // Looks for an unblocked attacker whose lane holds at least one defending army
                // that is not exhausted. Flying and cannot-block rules are not checked here.
                // DeclareBlocker enforces them. Example: one attacker in lane 0 and only exhausted
                // defenders in lane 0 leaves hasBlockers false.
                bool hasBlockers = false;
                foreach (var attacker in pendingAttackers)
                {
                    if (attacker.blocker == null)
                    {
                        foreach (var army in defender.lanes[attacker.lane])
                            if (!army.isExhausted) { hasBlockers = true; break; }
                        if (hasBlockers) break;
                    }
                }
                // Moving to Damage and calling again lets the Damage branch resolve combat at
                // once. Here only the event is emitted, with no log line for the Damage phase.
                if (!hasBlockers)
                {
                    AddLog("No blockers available - skipping block phase.");
                    phase = GamePhase.Damage;
                    EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.PhaseChanged, playerNum = currentPlayer, toPhase = phase });
                    AutoSkipPhases();
                    return;
                }
            }

            // Damage phase: auto-resolve combat
            if (phase == GamePhase.Damage)
            {
                // Damage with no attackers goes straight to Build without resolving anything.
                if (pendingAttackers.Count == 0)
                {
                    phase = GamePhase.Build;
                    EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.PhaseChanged, playerNum = currentPlayer, toPhase = phase });
                    AddLog($"Phase: {ColorUtil.PhaseNames[phase.ToString()]} ({player.name}, Round {turnNumber})");
                    return;
                }
                // Combat is resolved at most once. DoResolveCombat clears the list itself on
                // success, and the Clear below also empties it when combat was already resolved
                // earlier.
                if (!combatResolved)
                {
                    DoResolveCombat();
                }
                phase = GamePhase.Build;
                pendingAttackers.Clear();
                EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.PhaseChanged, playerNum = currentPlayer, toPhase = phase });
                AddLog($"Phase: {ColorUtil.PhaseNames[phase.ToString()]} ({player.name}, Round {turnNumber})");
            }
        }

        private void ExecuteEndPhase()
        {
            // Unspent mana of the active player is lost at End. Temporary modifiers are removed
            // before the death check, so that check sees armies without them. Both players are
            // cleaned up, then the two-keep win rule is checked.
            CurrentPlayer.ResetManaPool();

            // Clear temp modifiers on all armies
            ClearAllTempModifiers();

            // Check for dead armies and handle death triggers
            CleanupDeadArmies(player1);
            CleanupDeadArmies(player2);

            // Check win
            CheckWinCondition();
        }

        private void SwitchPlayer()
        {
            // Toggles between 1 and 2. The round rises only when play returns to player 1.
            // StartTurn runs on the new player before the draw.
            currentPlayer = currentPlayer == 1 ? 2 : 1;

            if (currentPlayer == 1)
            {
                turnNumber++;
            }

            CurrentPlayer.StartTurn();
            // Auto-skip handles the Draw phase
            phase = GamePhase.Draw;
            // ExecuteDrawPhase may set winner on an empty deck. If a player already has two
            // destroyed keeps, CheckWinCondition afterwards sets winner by that rule, which takes
            // precedence.
            ExecuteDrawPhase();
            CheckWinCondition();
        }

        private void CheckWinCondition()
        {
            // A player loses on their second destroyed keep. Player 1 is checked first, so if both
            // players reached two in the same step, player 2 is declared the winner.
            if (player1.destroyedKeeps >= 2)
            {
                winner = 2;
                EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.GameWon, winner = 2 });
                AddLog("*** Player 2 wins! (2 Keeps destroyed) ***");
            }
            else if (player2.destroyedKeeps >= 2)
            {
                winner = 1;
                EmitEvent(new Animation.GameEvent { type = Animation.GameEventType.GameWon, winner = 1 });
                AddLog("*** Player 1 wins! (2 Keeps destroyed) ***");
            }
        }

        // === Resources ===

        public string PlayResource(int playerNum, int handIndex)
        {
            // Checks run in order: turn, phase, the once-per-turn flag, then the hand index. The
            // first check that fails returns its message and changes nothing. Any card type may be
            // played as a resource, and it produces its primary color.
            if (playerNum != currentPlayer)
                return "Not your turn.";
            if (phase != GamePhase.Upkeep && phase != GamePhase.Build)
                return "Resources can only be played during Upkeep or Build phase.";

            var player = GetPlayer(playerNum);
            if (player.hasPlayedResource)
                return "Already played a resource this turn.";
            if (handIndex < 0 || handIndex >= player.hand.Count)
                return "Invalid card.";

            var card = player.hand[handIndex];
            CardColor resourceColor = card.primaryColor;

            // The event is emitted while the card is still at handIndex, so the animation can find
            // it in the hand as it was.
            EmitEvent(new Animation.GameEvent {
                type = Animation.GameEventType.ResourcePlayed,
                playerNum = playerNum, handIndex = handIndex,
                card = card, manaColor = resourceColor
            });

            // The card moves from hand to resources with its primary color. Growth's
            // extra-resource branch clears the flag set below, allowing a second play in the same
            // turn.
            player.hand.RemoveAt(handIndex);
            player.resources.Add(new ResourceSlot(card, resourceColor));
            player.hasPlayedResource = true;

            AddLog($"{player.name} plays {card.name} as {ColorUtil.ColorNames[resourceColor]} resource.");
            NotifyChanged();
            return null;
        }

        // === Armies ===

        public string PlayArmy(int playerNum, int handIndex, int lane)
        {
            // The hand index is checked before the phase, because the card's QuickCall keyword
            // decides the allowed phases. QuickCall armies may be played in Upkeep or Build, and
            // all others only in Build.
            var player = GetPlayer(playerNum);

            if (handIndex < 0 || handIndex >= player.hand.Count)
                return "Invalid card.";
            var card = player.hand[handIndex];

            if (card.HasKeyword("QuickCall"))
            {
                if (phase != GamePhase.Build && phase != GamePhase.Upkeep)
                    return "Quick Call armies can be played during Upkeep or Build phase.";
            }
            else
            {
                if (phase != GamePhase.Build)
                    return "Armies can only be played during Build phase.";
            }
            if (playerNum != currentPlayer)
                return "Not your turn.";
            if (card.cardType != CardType.Army)
                return "Not an army card.";
            // Lanes are numbered 0 to 2 and hold at most four armies. The other effects in this
            // class that add an army to a lane test the same limit of four.
            if (lane < 0 || lane >= 3)
                return "Invalid lane.";
            if (player.lanes[lane].Count >= 4)
                return "Lane is full (max 4).";
            if (!player.CanPayCost(card.manaCost, card.colorlessCost))
                return "Not enough mana.";

            EmitEvent(new Animation.GameEvent {
                type = Animation.GameEventType.CardPlayed,
                playerNum = playerNum, handIndex = handIndex,
                card = card, lane = lane
            });

            player.PayCost(card.manaCost, card.colorlessCost);
            player.hand.RemoveAt(handIndex);

            var instance = new CardInstance(card, lane);
            // These armies enter exhausted
            if (card.name == "Shitling" || card.name == "Seed" || card.name == "Diplomat")
                instance.isExhausted = true;

            // Check for General keeps on the player's board (for +1/+1 counters)
            foreach (var laneList in player.lanes)
            {
                // Each army named General already on the player's board gives an entering Human
                // two counters. Two Generals give four, and a non-Human gets none. Subtype is
                // matched by substring.
                foreach (var existing in laneList)
                {
                    if (existing.data.name == "General")
                    {
                        if ((card.subtype ?? "").Contains("Human"))
                        {
                            instance.AddCounters(2);
                            AddLog($"General: {card.name} enters with 2 +1/+1 counters!");
                        }
                    }
                }
            }

            // The army is placed before its enter effect runs, so effects that scan the player's
            // lanes see it. Those that should not count it exclude it by reference.
            player.lanes[lane].Add(instance);

            // Execute ETB effects
            ExecuteETBEffect(instance, player, lane);

            AddLog($"{player.name} plays {card.name} [{instance.BaseAttack}/{instance.BaseDefense}] on Lane {lane + 1}.");
            NotifyChanged();
            return null;
        }

        private void ExecuteETBEffect(CardInstance instance, PlayerState player, int lane)
        {
            // The opponent is found by comparing the player reference with player1, so this works
            // for either seat. Effects are chosen by exact card name. A name with no case has no
            // effect of its own, but the Human check at the end still applies.
            var opp = (player == player1) ? player2 : player1;
            var card = instance.data;

            switch (card.name)
            {
                case "Elven Rangers":
                    DealDamageToFirstEnemy(opp, 1, card.name);
                    break;

                // The instance itself is excluded even if it is Undead. Subtype is matched by
                // substring, so any subtype text containing Undead counts.
                case "Necromancer":
                    // +1/+1 counter on all Undead armies you control
                    foreach (var laneList in player.lanes)
                    {
                        foreach (var army in laneList)
                        {
                            if (army != instance && (army.data.subtype ?? "").Contains("Undead"))
                            {
                                army.AddCounters(1);
                                AddLog($"Necromancer: +1/+1 counter on {army.data.name}.");
                            }
                        }
                    }
                    break;

                // Takes cards from the end of the opponent's hand, up to two. A one-card hand
                // loses just that card, and an empty hand loses nothing.
                case "Queen":
                    // Opponent discards 2 cards (simplified: auto-discard)
                    for (int i = 0; i < 2 && opp.hand.Count > 0; i++)
                    {
                        var discarded = opp.hand[opp.hand.Count - 1];
                        opp.hand.RemoveAt(opp.hand.Count - 1);
                        opp.AddToGraveyard(discarded);
                        AddLog($"Queen: {opp.name} discards {discarded.name}.");
                    }
                    break;

                // Only the first other Human found in lane order, lane 0 first and front to back,
                // gets the counter. The flag keeps every later match from receiving one.
                case "Soldier":
                    // +1/+1 counter on an ally human
                    bool soldierCounted = false;
                    foreach (var laneList in player.lanes)
                    {
                        foreach (var army in laneList)
                        {
                            if (!soldierCounted && (army.data.subtype ?? "").Contains("Human") && army != instance)
                            {
                                army.AddCounters(1);
                                AddLog($"Soldier: +1/+1 counter on {army.data.name}.");
                                soldierCounted = true;
                            }
                        }
                    }
                    break;

                // The drawn card is not checked, so drawing from an empty deck here does not set a
                // winner the way ExecuteDrawPhase does.
                case "New Scribe":
                case "Old Scribe":
                    player.DrawCard();
                    AddLog($"{card.name}: Draw 1 card.");
                    break;

                case "Militia":
                    player.DrawCard();
                    AddLog("Militia: Draw 1 card.");
                    break;

                // Counts every other Human on the board, then draws that many cards. Example: two
                // other Humans means two draws, and none means no draw and no log line.
                case "Field Medic":
                    // Draw a card for each other friendly human
                    int humanCount = 0;
                    foreach (var laneList in player.lanes)
                        foreach (var army in laneList)
                            if ((army.data.subtype ?? "").Contains("Human") && army != instance)
                                humanCount++;
                    for (int i = 0; i < humanCount; i++)
                    {
                        player.DrawCard();
                    }
                    if (humanCount > 0)
                        AddLog($"Field Medic: Draw {humanCount} card(s).");
                    break;

                case "Skeleton Archers":
                    // 1 damage to first enemy army
                    DealDamageToFirstEnemy(opp, 1, card.name);
                    break;

                case "Frog Mercenary":
                    // Fertilize 1: add top card of deck to resource area
                    Fertilize(player, 1);
                    break;

                // Scans the graveyard from the last entry backwards and skips non-army cards,
                // returning at most two armies. Counting down keeps the earlier indices valid
                // after RemoveAt.
                case "Dodgy Dude":
                    // Return up to 2 armies from graveyard to hand
                    int returned = 0;
                    for (int i = player.graveyard.Count - 1; i >= 0 && returned < 2; i--)
                    {
                        if (player.graveyard[i].card.cardType == CardType.Army)
                        {
                            var entry = player.graveyard[i];
                            player.graveyard.RemoveAt(i);
                            player.hand.Add(entry.card);
                            AddLog($"Dodgy Dude: {entry.card.name} returned to hand.");
                            returned++;
                        }
                    }
                    break;

                case "Owl of Prosperity":
                    player.DrawCard();
                    player.DrawCard();
                    AddLog("Owl of Prosperity: Draw 2 cards.");
                    break;

                // Every enemy army takes 2 damage first, and dead ones are removed in one pass
                // afterwards. Death triggers therefore fire after the whole sweep, not partway
                // through it.
                case "Angel of Punishment":
                    // 2 damage to all enemy armies
                    for (int l = 0; l < 3; l++)
                    {
                        for (int i = opp.lanes[l].Count - 1; i >= 0; i--)
                        {
                            var army = opp.lanes[l][i];
                            army.damageCounters += 2;
                            AddLog($"Angel of Punishment deals 2 damage to {army.data.name}.");
                        }
                    }
                    CleanupDeadArmies(opp);
                    break;

                case "Benevolent Fiend":
                    // Heal all friendly armies to full
                    foreach (var laneList in player.lanes)
                    {
                        foreach (var army in laneList)
                        {
                            if (army.damageCounters > 0)
                            {
                                army.damageCounters = 0;
                                AddLog($"Benevolent Fiend: {army.data.name} healed to full.");
                            }
                        }
                    }
                    break;

                // The extra Gold goes into the pool for this turn only, because ExecuteEndPhase
                // resets the pool and the next Upkeep resets it again.
                case "Oedling Merchant":
                    // Gain 3 extra Gold mana this turn
                    player.manaPool[CardColor.Gold] += 3;
                    AddLog("Oedling Merchant: +3 gold mana this turn.");
                    break;
            }

            // Book Burning keep: each time a Human enters, its controller mills 2 cards
            if ((card.subtype ?? "").Contains("Human"))
            {
                // For each active, intact keep named Book Burning that the player owns, an
                // entering Human mills up to two cards from index 0 of the opponent's deck into
                // the opponent's graveyard. Two such keeps mill up to four, and an empty deck
                // stops the milling early.
                foreach (var keep in player.keeps)
                {
                    if (keep.isActivated && !keep.IsDestroyed && keep.card?.name == "Book Burning")
                    {
                        for (int m = 0; m < 2 && opp.deck.Count > 0; m++)
                        {
                            var milled = opp.deck[0];
                            opp.deck.RemoveAt(0);
                            opp.AddToGraveyard(milled);
                            AddLog($"Book Burning: {opp.name} mills {milled.name}.");
                        }
                    }
                }
            }
        }

        private void DealDamageToFirstEnemy(PlayerState opp, int damage, string source)
        {
            // Targets the front army, index 0, of the lowest-numbered non-empty enemy lane, so
            // lanes 1 and 2 are reached only when the earlier lanes are empty. Dead armies are
            // removed at once. With no enemy armies, only a log line is written.
            for (int l = 0; l < 3; l++)
            {
                if (opp.lanes[l].Count > 0)
                {
                    var target = opp.lanes[l][0];
                    target.damageCounters += damage;
                    AddLog($"{source}: {damage} damage to {target.data.name}.");
                    CleanupDeadArmies(opp);
                    return;
                }
            }
            AddLog($"{source}: No enemy army to target.");
        }

        private void DealDamageToTarget(PlayerState targetOwner, int targetLane, int targetIndex,
                                         int damage, string source)
        {
            // Coordinates out of range do nothing and log nothing. Callers that want to damage a
            // keep instead must handle that themselves.
            if (targetLane >= 0 && targetIndex >= 0 &&
                targetLane < 3 && targetIndex < targetOwner.lanes[targetLane].Count)
            {
                var target = targetOwner.lanes[targetLane][targetIndex];
                target.damageCounters += damage;
                AddLog($"{source}: {damage} damage to {target.data.name}.");
                CleanupDeadArmies(targetOwner);
            }
        }

        private void Fertilize(PlayerState player, int count)
        {
            // Moves up to count cards from index 0 of the deck into the resource area, each with
            // its primary color, and stops early when the deck runs out.
            for (int i = 0; i < count && player.deck.Count > 0; i++)
            {
                var card = player.deck[0];
                player.deck.RemoveAt(0);
                player.resources.Add(new ResourceSlot(card, card.primaryColor));
                AddLog($"Fertilize: {card.name} added to resource area.");
            }
        }

        private void CleanupDeadArmies(PlayerState player)
        {
            // Walks each lane from the back, so RemoveAt does not shift armies not yet visited.
            // Tokens that death triggers append to a lane sit after index i and are not revisited
            // in this pass.
            for (int l = 0; l < 3; l++)
            {
                for (int i = player.lanes[l].Count - 1; i >= 0; i--)
                {
                    var army = player.lanes[l][i];
                    // Death triggers run while the dying army is still in its lane, so that army
                    // counts toward the four-army limit when tokens are made. A protected army
                    // instead has its damage set to BaseDefense - 1. Example: defense 3 with 5
                    // damage becomes 2 damage.
                    if (army.IsDead && !army.cannotDieThisTurn)
                    {
                        // Handle Death trigger (Death keyword)
                        ExecuteDeathTrigger(army, player, l);

                        // Remove from board
                        player.lanes[l].RemoveAt(i);

                        // Add to graveyard (tokens just disappear)
                        if (!army.isToken)
                        {
                            // resurrectUsed is carried into the graveyard entry, which is what
                            // makes Resurrect refuse a card that has already come back once.
                            player.AddToGraveyard(army.data, army.resurrectUsed);
                        }

                        AddLog($"{army.data.name} was destroyed!");
                    }
                    else if (army.IsDead && army.cannotDieThisTurn)
                    {
                        // Last Man Standing: keep at minimum 1 toughness remaining
                        army.damageCounters = army.BaseDefense - 1;
                    }
                }
            }
        }

        /// <summary>
        /// name is null for armies without the Death keyword, so the switch matches nothing and
        /// only the Undertaker's Office check below can apply.
        /// </summary>
        private void ExecuteDeathTrigger(CardInstance army, PlayerState owner, int lane)
        {
            // Only the Death cards' switch is for Death armies; Undertaker's Office below is for all.
            string name = army.HasKeyword("Death") ? army.data.name : null;

            switch (name)
            {
                // Each token is added only if the lane has room at that moment. Example: a lane
                // holding the dying army plus two others has 3, so the first token makes 4 and the
                // second is not created.
                case "Overfilled Wagon":
                    // Spawn two 1/1 Undead tokens
                    for (int t = 0; t < 2; t++)
                    {
                        if (owner.lanes[lane].Count < 4)
                        {
                            var token = new CardInstance(
                                CardDatabase.MakeToken("Undead Token", 1, 1, CardColor.Macht, "Undead"),
                                lane) { isToken = true, isExhausted = true };
                            owner.lanes[lane].Add(token);
                            AddLog($"Overfilled Wagon: 1/1 Undead Token created on Lane {lane + 1}.");
                        }
                    }
                    break;

                case "Tenacious Dread":
                    if (owner.lanes[lane].Count < 4)
                    {
                        var token = new CardInstance(
                            CardDatabase.MakeToken("Undead Token", 1, 1, CardColor.Macht, "Undead"),
                            lane) { isToken = true, isExhausted = true };
                        owner.lanes[lane].Add(token);
                        AddLog($"Tenacious Dread: 1/1 Undead Token created on Lane {lane + 1}.");
                    }
                    break;

                case "Leprous Zombie":
                    if (owner.lanes[lane].Count < 4)
                    {
                        var token = new CardInstance(
                            CardDatabase.MakeToken("Undead Token", 2, 2, CardColor.Macht, "Undead"),
                            lane) { isToken = true, isExhausted = true };
                        owner.lanes[lane].Add(token);
                        AddLog($"Leprous Zombie: 2/2 Undead Token created on Lane {lane + 1}.");
                    }
                    break;

                // Heals 1 from the first damaged army in lane order. When called before removal,
                // the dying army is still in its lane and can itself be the one healed.
                case "Zealot":
                    // Heal 1 damage from your keeps and armies (simplified: heal one)
                    bool zealotHealed = false;
                    foreach (var laneList in owner.lanes)
                    {
                        foreach (var ally in laneList)
                        {
                            if (!zealotHealed && ally.damageCounters > 0)
                            {
                                ally.damageCounters = Math.Max(0, ally.damageCounters - 1);
                                AddLog($"Zealot death: Healed {ally.data.name} for 1.");
                                zealotHealed = true; // only one heal
                            }
                        }
                    }
                    break;
            }

            // Undertaker's Office keep: replaces dead army with 1/1 undead token
            if (!army.isToken)
            {
                // Tokens never trigger this replacement. Each active, intact Undertaker's Office
                // adds its own token, space permitting, so two such keeps can add two.
                foreach (var keep in owner.keeps)
                {
                    if (keep.isActivated && !keep.IsDestroyed && keep.card?.name == "Undertaker's Office")
                    {
                        if (owner.lanes[lane].Count < 4)
                        {
                            var token = new CardInstance(
                                CardDatabase.MakeToken("Undead Token", 1, 1, CardColor.Macht, "Undead"),
                                lane) { isToken = true, isExhausted = true };
                            owner.lanes[lane].Add(token);
                            AddLog($"Undertaker's Office: 1/1 Undead Token replaces {army.data.name}.");
                        }
                    }
                }
            }
        }

        private int RollDie(PlayerState player)
        {
            // Unity's integer Random.Range excludes the upper bound, so each roll is 1 to 6.
            int roll = UnityEngine.Random.Range(1, 7);
            // Check for Leprechaun (roll twice take higher)
            bool hasLeprechaun = false;
            // Any army named Leprechaun on the roller's board makes the roll the higher of two.
            // Several Leprechauns still give only two rolls. Both rolls and the result are logged.
            foreach (var laneList in player.lanes)
            {
                foreach (var ally in laneList)
                {
                    if (ally.data.name == "Leprechaun") hasLeprechaun = true;
                }
            }
            if (hasLeprechaun)
            {
                int roll2 = UnityEngine.Random.Range(1, 7);
                AddLog($"Leprechaun: Rolled {roll} and {roll2}.");
                roll = Math.Max(roll, roll2);
            }
            AddLog($"Die roll: {roll}");
            return roll;
        }

        private void ReturnArmyToHand(PlayerState owner, CardInstance army)
        {
            // Uses the army's own lane field, which JumpArmy keeps current. Tokens leave the board
            // without entering the hand. If the army is not in that lane, Remove changes nothing,
            // but a log line is still written.
            if (army.lane >= 0 && army.lane < owner.lanes.Count)
            {
                owner.lanes[army.lane].Remove(army);
                if (!army.isToken)
                {
                    owner.hand.Add(army.data);
                    AddLog($"{army.data.name} returned to hand.");
                }
                else
                {
                    AddLog($"{army.data.name} token returned to hand (destroyed).");
                }
            }
        }

        private void ClearAllTempModifiers()
        {
            // Clears temporary modifiers on both players' armies, not only the active player's.
            // This is what makes Growth, Disease, Pestilence, K-Strategy and Embargo last until
            // End.
            foreach (var player in new[] { player1, player2 })
            {
                foreach (var laneList in player.lanes)
                {
                    foreach (var army in laneList)
                    {
                        army.ClearTempModifiers();
                    }
                }
            }
        }

        // === Tactics & Reactions ===

        public string PlayTactic(int playerNum, int handIndex, int targetLane = -1, int targetIndex = -1)
        {
            // The phase is checked before the turn here. The tactic goes into the graveyard before
            // its effect runs, so effects that read or shuffle the graveyard, such as Sisyphean
            // Shuffle and Fertilize, include this card.
            if (phase != GamePhase.Build)
                return "Tactics can only be played during Build phase.";
            if (playerNum != currentPlayer)
                return "Not your turn.";

            var player = GetPlayer(playerNum);
            if (handIndex < 0 || handIndex >= player.hand.Count)
                return "Invalid card.";

            var card = player.hand[handIndex];
            if (card.cardType != CardType.Tactic)
                return "Not a tactic card.";
            if (!player.CanPayCost(card.manaCost, card.colorlessCost))
                return "Not enough mana.";

            EmitEvent(new Animation.GameEvent {
                type = Animation.GameEventType.TacticPlayed,
                playerNum = playerNum, handIndex = handIndex, card = card
            });

            player.PayCost(card.manaCost, card.colorlessCost);
            player.hand.RemoveAt(handIndex);
            // Tactics go to graveyard after use
            player.AddToGraveyard(card);

            ExecuteCardEffect(card, player, targetLane, targetIndex);
            AddLog($"{player.name} plays Tactic: {card.name}.");
            NotifyChanged();
            return null;
        }

        public string PlayReaction(int playerNum, int handIndex, int targetLane = -1, int targetIndex = -1)
        {
            // Reactions can be played at any time during any phase
            var player = GetPlayer(playerNum);
            // No phase or turn check, so either player may react at any time if the card is a
            // Reaction and its cost can be paid. Like tactics, it reaches the graveyard before its
            // effect runs.
            if (handIndex < 0 || handIndex >= player.hand.Count)
                return "Invalid card.";

            var card = player.hand[handIndex];
            if (card.cardType != CardType.Reaction)
                return "Not a reaction card.";
            if (!player.CanPayCost(card.manaCost, card.colorlessCost))
                return "Not enough mana.";

            EmitEvent(new Animation.GameEvent {
                type = Animation.GameEventType.ReactionPlayed,
                playerNum = playerNum, handIndex = handIndex, card = card
            });

            player.PayCost(card.manaCost, card.colorlessCost);
            player.hand.RemoveAt(handIndex);
            player.AddToGraveyard(card);

            ExecuteCardEffect(card, player, targetLane, targetIndex);
            AddLog($"{player.name} plays Reaction: {card.name}.");
            NotifyChanged();
            return null;
        }

        private void ExecuteCardEffect(CardData card, PlayerState player, int targetLane = -1, int targetIndex = -1)
        {
            // Shared by tactics, reactions and recuperated tactics. An unknown name does nothing.
            // Targeting: targetLane picks lane 0 to 2, and a valid army index targets that army.
            // For the cards that allow it, any other index, including the default -1, hits that
            // lane's keep instead.
            var opp = (player == player1) ? player2 : player1;

            switch (card.name)
            {
                // === TACTICS ===

                case "Chop":
                    // 2 damage to target army or keep
                    if (targetLane >= 0 && targetLane < 3)
                    {
                        if (targetIndex >= 0 && targetIndex < opp.lanes[targetLane].Count)
                        {
                            DealDamageToTarget(opp, targetLane, targetIndex, 2, "Chop");
                        }
                        else
                        {
                            // Target the keep
                            var keep = opp.keeps[targetLane];
                            // A keep already destroyed is skipped, so destroyedKeeps is counted at
                            // most once per keep. The resulting win is found only at the next
                            // CheckWinCondition call, at End, on the turn switch or after combat.
                            if (!keep.IsDestroyed)
                            {
                                keep.currentHealth -= 2;
                                AddLog($"Chop: 2 damage to {keep.name}. ({keep.currentHealth}/{keep.maxHealth})");
                                if (keep.IsDestroyed)
                                {
                                    opp.destroyedKeeps++;
                                    AddLog($"*** {keep.name} was DESTROYED! ***");
                                }
                            }
                        }
                    }
                    break;

                // Arrow deals 4 to an army but only 2 to the lane's keep.
                case "Arrow":
                    // 4 damage to target army or 2 to keep
                    if (targetLane >= 0 && targetLane < 3)
                    {
                        if (targetIndex >= 0 && targetIndex < opp.lanes[targetLane].Count)
                        {
                            DealDamageToTarget(opp, targetLane, targetIndex, 4, "Arrow");
                        }
                        else
                        {
                            var keep = opp.keeps[targetLane];
                            if (!keep.IsDestroyed)
                            {
                                keep.currentHealth -= 2;
                                AddLog($"Arrow: 2 damage to {keep.name}. ({keep.currentHealth}/{keep.maxHealth})");
                                if (keep.IsDestroyed)
                                {
                                    opp.destroyedKeeps++;
                                    AddLog($"*** {keep.name} was DESTROYED! ***");
                                }
                            }
                        }
                    }
                    break;

                // Only armies already on the board are flagged, so armies entering later are not
                // protected. CleanupDeadArmies reads the flag and leaves a flagged army at one
                // below its defense.
                case "Last Man Standing":
                    // Your armies cannot die this turn
                    foreach (var laneList in player.lanes)
                    {
                        foreach (var army in laneList)
                        {
                            army.cannotDieThisTurn = true;
                        }
                    }
                    AddLog("Last Man Standing: Your armies cannot die this turn!");
                    break;

                case "Coordinated Attack":
                    // 4 damage to target army or keep
                    if (targetLane >= 0 && targetLane < 3)
                    {
                        if (targetIndex >= 0 && targetIndex < opp.lanes[targetLane].Count)
                        {
                            DealDamageToTarget(opp, targetLane, targetIndex, 4, "Coordinated Attack");
                        }
                        else
                        {
                            var keep = opp.keeps[targetLane];
                            if (!keep.IsDestroyed)
                            {
                                keep.currentHealth -= 4;
                                AddLog($"Coordinated Attack: 4 damage to {keep.name}. ({keep.currentHealth}/{keep.maxHealth})");
                                if (keep.IsDestroyed)
                                {
                                    opp.destroyedKeeps++;
                                    AddLog($"*** {keep.name} was DESTROYED! ***");
                                }
                            }
                        }
                    }
                    break;

                // Skips damage and CleanupDeadArmies. The death trigger runs with the army still
                // in place, then the army is removed by index. Tokens the trigger makes are
                // appended after it, so RemoveAt(targetIndex) still removes the right army.
                case "Assassination":
                    // Destroy target enemy army
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < opp.lanes[targetLane].Count)
                    {
                        var target = opp.lanes[targetLane][targetIndex];
                        AddLog($"Assassination: {target.data.name} destroyed!");
                        ExecuteDeathTrigger(target, opp, targetLane);
                        opp.lanes[targetLane].RemoveAt(targetIndex);
                        if (!target.isToken)
                            opp.AddToGraveyard(target.data, target.resurrectUsed);
                    }
                    break;

                // The keep is sacrificed and counted as destroyed before any Undead army is looked
                // for, so it is lost even if no army or free lane is found. The last qualifying
                // graveyard entry goes exhausted into the first lane with room, and return ends
                // the effect after one army.
                case "Hail Mary!":
                    // Sacrifice a keep, return an undead
                    if (targetLane >= 0 && targetLane < 3)
                    {
                        var playerKeep = player.keeps[targetLane];
                        if (!playerKeep.IsDestroyed)
                        {
                            playerKeep.currentHealth = 0;
                            player.destroyedKeeps++;
                            AddLog($"Hail Mary!: {playerKeep.name} sacrificed!");
                            // Return an undead army from graveyard
                            for (int i = player.graveyard.Count - 1; i >= 0; i--)
                            {
                                var entry = player.graveyard[i];
                                if (entry.card.cardType == CardType.Army && 
                                    (entry.card.subtype ?? "").Contains("Undead"))
                                {
                                    // Find a free lane
                                    for (int l = 0; l < 3; l++)
                                    {
                                        if (player.lanes[l].Count < 4)
                                        {
                                            player.graveyard.RemoveAt(i);
                                            var raised = new CardInstance(entry.card, l) { isExhausted = true };
                                            player.lanes[l].Add(raised);
                                            AddLog($"Hail Mary!: {entry.card.name} raised to Lane {l + 1}.");
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;

                // The -2/-2 lasts until temporary modifiers clear at End. The death check runs
                // right away, so the penalty can kill before then.
                case "Disease":
                    // Target enemy army gets -2/-2 until end of turn
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < opp.lanes[targetLane].Count)
                    {
                        var target = opp.lanes[targetLane][targetIndex];
                        target.tempAttackMod -= 2;
                        target.tempDefenseMod -= 2;
                        AddLog($"Disease: {target.data.name} gets -2/-2 until end of turn.");
                        CleanupDeadArmies(opp);
                    }
                    break;

                // Hits the caster's own armies as well. Both sides are checked for deaths, the
                // caster's first.
                case "Pestilence":
                    // All armies get -4/-4 until EOT (including own)
                    foreach (var p in new[] { player, opp })
                    {
                        foreach (var laneList in p.lanes)
                        {
                            foreach (var army in laneList)
                            {
                                army.tempAttackMod -= 4;
                                army.tempDefenseMod -= 4;
                            }
                        }
                    }
                    AddLog("Pestilence: All armies get -4/-4 until end of turn!");
                    CleanupDeadArmies(player);
                    CleanupDeadArmies(opp);
                    break;

                // Heals the first two damaged own armies in lane order by up to 2 each, and each
                // heal fires heal triggers. Example: armies with 1 and 3 damage end at 0 and 1.
                // The targetLane keep is healed by 2, capped at max, only when fewer than two
                // armies were healed.
                case "First Aid":
                    // Heal up to 2 damage on each of up to 2 own armies
                    int healedCount = 0;
                    foreach (var laneList in player.lanes)
                    {
                        foreach (var army in laneList)
                        {
                            if (army.damageCounters > 0 && healedCount < 2)
                            {
                                int heal = Math.Min(2, army.damageCounters);
                                army.damageCounters -= heal;
                                AddLog($"First Aid: Healed {army.data.name} for {heal}.");
                                healedCount++;
                                TriggerHealEffects(army, player);
                            }
                        }
                    }
                    // If fewer than two armies were healed, heal a keep
                    if (healedCount < 2 && targetLane >= 0 && targetLane < 3)
                    {
                        var keep = player.keeps[targetLane];
                        if (!keep.IsDestroyed && keep.currentHealth < keep.maxHealth)
                        {
                            keep.currentHealth = Math.Min(keep.maxHealth, keep.currentHealth + 2);
                            AddLog($"First Aid: Healed {keep.name} for 2. ({keep.currentHealth}/{keep.maxHealth})");
                        }
                    }
                    break;

                case "Spiritual Convergence":
                    // Put a +1/+1 counter on each of your Human armies
                    foreach (var laneList in player.lanes)
                    {
                        foreach (var army in laneList)
                        {
                            if ((army.data.subtype ?? "").Contains("Human"))
                            {
                                army.AddCounters(1);
                                AddLog($"Spiritual Convergence: +1/+1 on {army.data.name}.");
                            }
                        }
                    }
                    break;

                case "Spiritual Holiday":
                    AddLog("Spiritual Holiday: Your armies are protected until your next turn!");
                    break;

                case "Great Arguments":
                    // Return target enemy army to hand
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < opp.lanes[targetLane].Count)
                    {
                        var target = opp.lanes[targetLane][targetIndex];
                        ReturnArmyToHand(opp, target);
                        AddLog($"Great Arguments: {target.data.name} bounced!");
                    }
                    break;

                case "Bureaucracy":
                    AddLog("Bureaucracy: Countered! (Opponent must pay 1 or effect is denied.)");
                    break;

                case "Planned Obsolescence":
                    // Counter target tactic/reaction
                    AddLog("Planned Obsolescence: Card countered!");
                    break;

                // Bounces up to two enemy armies, from the back of lane 0, then lane 1, then lane
                // 2. Example: one army in lane 0 and three in lane 1 returns lane 0's army and the
                // last army of lane 1. Tokens count toward the two. The caster draws one card
                // regardless.
                case "Sudden Displacement":
                    // Return up to 2 armies to hands
                    int displaced = 0;
                    for (int l = 0; l < 3 && displaced < 2; l++)
                    {
                        for (int i = opp.lanes[l].Count - 1; i >= 0 && displaced < 2; i--)
                        {
                            var army = opp.lanes[l][i];
                            ReturnArmyToHand(opp, army);
                            displaced++;
                        }
                    }
                    player.DrawCard(); // Draw a card
                    AddLog($"Sudden Displacement: {displaced} armies bounced, drew 1 card.");
                    break;

                case "Accumulate Knowledge":
                    player.DrawCard();
                    player.DrawCard();
                    AddLog("Accumulate Knowledge: Drew 2 cards.");
                    break;

                case "Illusion of Choice":
                    player.DrawCard();
                    AddLog("Illusion of Choice: Drew 1 card.");
                    break;

                // The whole graveyard goes into the deck and is shuffled, including this card,
                // which PlayTactic added first. Then the last copy by name, scanning from the end,
                // is removed, so exactly one copy leaves the game even if several were in the
                // graveyard.
                case "Sisyphean Shuffle":
                    // Shuffle all graveyard cards into deck
                    foreach (var entry in player.graveyard)
                    {
                        player.deck.Add(entry.card);
                    }
                    player.graveyard.Clear();
                    player.ShuffleDeck();
                    // Exile this card (remove it from the deck if just added)
                    for (int i = player.deck.Count - 1; i >= 0; i--)
                    {
                        if (player.deck[i].name == "Sisyphean Shuffle")
                        {
                            player.deck.RemoveAt(i);
                            break;
                        }
                    }
                    AddLog("Sisyphean Shuffle: Graveyard shuffled into deck. Card exiled.");
                    break;

                // A valid friendly army gets +2/+2 until End. With any other target the resource
                // flag is cleared, allowing one more PlayResource this turn.
                case "Growth":
                    // +2/+2 on target army OR play additional resource
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < player.lanes[targetLane].Count)
                    {
                        var target = player.lanes[targetLane][targetIndex];
                        target.tempAttackMod += 2;
                        target.tempDefenseMod += 2;
                        AddLog($"Growth: {target.data.name} gets +2/+2 until end of turn.");
                    }
                    else
                    {
                        // Additional resource
                        player.hasPlayedResource = false; // Allow playing another resource
                        AddLog("Growth: You may play an additional resource this turn.");
                    }
                    break;

                case "Misleading Sign":
                    AddLog("Misleading Sign: Your keeps cannot take combat damage this turn!");
                    break;

                // Up to three exhausted tokens go into the chosen lane, or lane 0 when the target
                // lane is out of range, limited by the four-army cap. Example: a lane holding two
                // armies gets two tokens.
                case "R-Strategy":
                    // Create as many 1/1 Beast Tokens as lanes allow
                    int rLane = targetLane >= 0 && targetLane < 3 ? targetLane : 0;
                    int tokensCreated = 0;
                    for (int t = 0; t < 3 && player.lanes[rLane].Count < 4; t++)
                    {
                        var token = new CardInstance(
                            CardDatabase.MakeToken("Beast Token", 1, 1, CardColor.Laender, "Beast"),
                            rLane) { isToken = true, isExhausted = true };
                        player.lanes[rLane].Add(token);
                        tokensCreated++;
                    }
                    AddLog($"R-Strategy: Created {tokensCreated} 1/1 Beast Tokens on Lane {rLane + 1}.");
                    break;

                case "K-Strategy":
                    // +3/+3 on target army until end of turn
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < player.lanes[targetLane].Count)
                    {
                        var target = player.lanes[targetLane][targetIndex];
                        target.tempAttackMod += 3;
                        target.tempDefenseMod += 3;
                        AddLog($"K-Strategy: {target.data.name} gets +3/+3 until end of turn.");
                    }
                    break;

                // Sets cannotBlockThisTurn, which DeclareBlocker checks. Armies with Flying can
                // still block.
                case "Scurvy":
                    // Enemy armies without Flying cannot block this turn
                    foreach (var laneList in opp.lanes)
                    {
                        foreach (var army in laneList)
                        {
                            if (!army.HasKeyword("Flying"))
                            {
                                army.cannotBlockThisTurn = true;
                            }
                        }
                    }
                    AddLog("Scurvy: Non-flying enemy armies cannot block this turn!");
                    break;

                // Takes the first army card in deck order, not a random one. If the chosen lane is
                // full, the search stops with nothing summoned and the deck unchanged. A summoned
                // army enters exhausted and its enter effect runs.
                case "Call of the Wild":
                    // Summon an army from deck
                    int cotwLane = targetLane >= 0 && targetLane < 3 ? targetLane : 0;
                    for (int d = 0; d < player.deck.Count; d++)
                    {
                        if (player.deck[d].cardType == CardType.Army)
                        {
                            var armyCard = player.deck[d];
                            // A full lane leaves the army in the deck.
                            if (player.lanes[cotwLane].Count < 4)
                            {
                                player.deck.RemoveAt(d);
                                var instance = new CardInstance(armyCard, cotwLane) { isExhausted = true };
                                player.lanes[cotwLane].Add(instance);
                                ExecuteETBEffect(instance, player, cotwLane);
                                AddLog($"Call of the Wild: {armyCard.name} summoned to Lane {cotwLane + 1}.");
                            }
                            break;
                        }
                    }
                    break;

                case "Bribery":
                    // Counter a build action (simplified: just counter)
                    AddLog("Bribery: Build action countered!");
                    break;

                // Heals the first damaged own army by up to 2, fires heal triggers and returns
                // from the whole effect. Only when no army is damaged does it heal the first
                // intact, damaged keep in lane order by 2, capped at max.
                case "Indulgence Letter":
                    // Counter a tactic/reaction, then heal 2 damage
                    AddLog("Indulgence Letter: Countered!");
                    // Heal 2 damage on one own army, otherwise on a keep
                    foreach (var laneList in player.lanes)
                    {
                        foreach (var army in laneList)
                        {
                            if (army.damageCounters > 0)
                            {
                                int heal = Math.Min(2, army.damageCounters);
                                army.damageCounters -= heal;
                                AddLog($"Indulgence Letter: Healed {army.data.name} for {heal}.");
                                TriggerHealEffects(army, player);
                                return;
                            }
                        }
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        var keep = player.keeps[k];
                        if (!keep.IsDestroyed && keep.currentHealth < keep.maxHealth)
                        {
                            keep.currentHealth = Math.Min(keep.maxHealth, keep.currentHealth + 2);
                            AddLog($"Indulgence Letter: Healed {keep.name} for 2. ({keep.currentHealth}/{keep.maxHealth})");
                            break;
                        }
                    }
                    break;

                // Rolls only when the target is a valid enemy army. 1 to 3 gives -2/-2, 4 to 5
                // gives -3/-3, and 6 gives -5/-5, all until End, followed by an immediate death
                // check.
                case "Embargo":
                    // Target army gets weaker by 2/3/5 (die roll based)
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < opp.lanes[targetLane].Count)
                    {
                        int roll = RollDie(player);
                        int reduction = roll <= 3 ? 2 : roll <= 5 ? 3 : 5;
                        var target = opp.lanes[targetLane][targetIndex];
                        target.tempAttackMod -= reduction;
                        target.tempDefenseMod -= reduction;
                        AddLog($"Embargo (rolled {roll}): {target.data.name} gets -{reduction}/-{reduction}.");
                        CleanupDeadArmies(opp);
                    }
                    break;

                // Any valid lane rolls, even when the keep fallback is used. 1 to 3 deals 3, 4 to
                // 5 deals 5, and 6 deals 8. Example: a roll of 4 against a keep at 6 health leaves
                // it at 1.
                case "Sabotage":
                    // 3-8 damage to army or keep (die roll based)
                    if (targetLane >= 0 && targetLane < 3)
                    {
                        int sabRoll = RollDie(player);
                        int dmg = sabRoll <= 3 ? 3 : sabRoll <= 5 ? 5 : 8;
                        if (targetIndex >= 0 && targetIndex < opp.lanes[targetLane].Count)
                        {
                            DealDamageToTarget(opp, targetLane, targetIndex, dmg, $"Sabotage (rolled {sabRoll})");
                        }
                        else
                        {
                            var keep = opp.keeps[targetLane];
                            if (!keep.IsDestroyed)
                            {
                                keep.currentHealth -= dmg;
                                AddLog($"Sabotage (rolled {sabRoll}): {dmg} damage to {keep.name}. ({keep.currentHealth}/{keep.maxHealth})");
                                if (keep.IsDestroyed)
                                {
                                    opp.destroyedKeeps++;
                                    AddLog($"*** {keep.name} was DESTROYED! ***");
                                }
                            }
                        }
                    }
                    break;

                // The caster draws one card whether or not the target was a valid enemy army.
                case "Democratic Vote":
                    // Return 1 enemy army to hand, draw 1
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < opp.lanes[targetLane].Count)
                    {
                        var target = opp.lanes[targetLane][targetIndex];
                        ReturnArmyToHand(opp, target);
                    }
                    player.DrawCard();
                    AddLog("Democratic Vote: Drew 1 card.");
                    break;

                // For each lane, death triggers run for each army from the back, non-token armies
                // go to the graveyard, and then the lane is cleared in one step. That step also
                // removes any tokens those triggers just made.
                case "Complete Sellout":
                    // Both players' armies die
                    foreach (var p in new[] { player, opp })
                    {
                        for (int l = 0; l < 3; l++)
                        {
                            for (int i = p.lanes[l].Count - 1; i >= 0; i--)
                            {
                                var army = p.lanes[l][i];
                                ExecuteDeathTrigger(army, p, l);
                                if (!army.isToken)
                                    p.AddToGraveyard(army.data, army.resurrectUsed);
                            }
                            p.lanes[l].Clear();
                        }
                    }
                    AddLog("Complete Sellout: All armies destroyed!");
                    break;

                // Draws two cards, then discards whatever card is at the end of the hand. If that
                // card is a Tactic or Reaction and the target is a valid enemy army, that army is
                // bounced.
                case "Injust Judgement":
                    // Draw 2, discard 1, if Tactic/Reaction return an army
                    player.DrawCard();
                    player.DrawCard();
                    AddLog("Injust Judgement: Drew 2 cards.");
                    if (player.hand.Count > 0)
                    {
                        var discarded = player.hand[player.hand.Count - 1];
                        player.hand.RemoveAt(player.hand.Count - 1);
                        player.AddToGraveyard(discarded);
                        AddLog($"Injust Judgement: Discarded {discarded.name}.");
                        if ((discarded.cardType == CardType.Tactic || discarded.cardType == CardType.Reaction) &&
                            targetLane >= 0 && targetIndex >= 0 &&
                            targetLane < 3 && targetIndex < opp.lanes[targetLane].Count)
                        {
                            var target = opp.lanes[targetLane][targetIndex];
                            ReturnArmyToHand(opp, target);
                            AddLog($"Injust Judgement: {target.data.name} returned to hand!");
                        }
                    }
                    break;

                // Roll 1 to 3 draws 1, 4 to 5 draws 2, and 6 draws 3.
                case "Public Relations":
                    // Draw 1/2/3 (die roll based)
                    int prRoll = RollDie(player);
                    int prDraw = prRoll <= 3 ? 1 : prRoll <= 5 ? 2 : 3;
                    for (int d = 0; d < prDraw; d++) player.DrawCard();
                    AddLog($"Public Relations (rolled {prRoll}): Drew {prDraw} card(s).");
                    break;

                case "Structuralism":
                    // Fertilize 1/2/3 (die roll based)
                    int stRoll = RollDie(player);
                    int stFert = stRoll <= 3 ? 1 : stRoll <= 5 ? 2 : 3;
                    Fertilize(player, stFert);
                    AddLog($"Structuralism (rolled {stRoll}): Fertilized {stFert}.");
                    break;

                // Every opponent army returns. For the caster, armies whose subtype contains Beast
                // or Fable stay. Tokens are removed rather than returned to hand.
                case "Return to Nature":
                    // Return all enemy armies and non-beast/fable ally armies to hand
                    foreach (var p in new[] { player, opp })
                    {
                        for (int l = 0; l < 3; l++)
                        {
                            for (int i = p.lanes[l].Count - 1; i >= 0; i--)
                            {
                                var army = p.lanes[l][i];
                                bool isBeast = (army.data.subtype ?? "").Contains("Beast");
                                bool isFable = (army.data.subtype ?? "").Contains("Fable");
                                if (p != player || (!isBeast && !isFable))
                                {
                                    ReturnArmyToHand(p, army);
                                }
                            }
                        }
                    }
                    AddLog("Return to Nature: Non-beast/fable armies returned to hand!");
                    break;

                // Moves up to two entries from the end of the graveyard, of any card type, into
                // resources, each with its primary color.
                case "Fertilize":
                    // Select top 2 cards of graveyard, put into resource area
                    int fertCount = 0;
                    for (int i = player.graveyard.Count - 1; i >= 0 && fertCount < 2; i--)
                    {
                        var entry = player.graveyard[i];
                        player.graveyard.RemoveAt(i);
                        player.resources.Add(new ResourceSlot(entry.card, entry.card.primaryColor));
                        AddLog($"Fertilize: {entry.card.name} moved to resource area.");
                        fertCount++;
                    }
                    break;

                // The roll happens only for a valid lane. 1 to 3 heals 2, 4 to 5 heals 3, and 6
                // heals 5. An army is healed by no more than its damage, and a keep is capped at
                // max health. Example: a roll of 5 on an army with 2 damage heals 2.
                case "Case Studies":
                    // Heal 2/3/5 (die roll based)
                    if (targetLane >= 0 && targetLane < 3)
                    {
                        int csRoll = RollDie(player);
                        int heal = csRoll <= 3 ? 2 : csRoll <= 5 ? 3 : 5;
                        if (targetIndex >= 0 && targetIndex < player.lanes[targetLane].Count)
                        {
                            var target = player.lanes[targetLane][targetIndex];
                            int actual = Math.Min(heal, target.damageCounters);
                            target.damageCounters -= actual;
                            AddLog($"Case Studies (rolled {csRoll}): Healed {target.data.name} for {actual}.");
                            TriggerHealEffects(target, player);
                        }
                        else
                        {
                            var keep = player.keeps[targetLane];
                            if (!keep.IsDestroyed)
                            {
                                keep.currentHealth = Math.Min(keep.maxHealth, keep.currentHealth + heal);
                                AddLog($"Case Studies (rolled {csRoll}): Healed {keep.name} for {heal}. ({keep.currentHealth}/{keep.maxHealth})");
                            }
                        }
                    }
                    break;

                // Roll 1 to 3 adds 1 Gold, 4 to 5 adds 2, and 6 adds 4. GetValueOrDefault lets
                // this work even when the pool has no Gold entry yet.
                case "Stock Market":
                    // Generate 1/2/4 (die roll based) extra Gold mana this turn
                    int smRoll = RollDie(player);
                    int smMana = smRoll <= 3 ? 1 : smRoll <= 5 ? 2 : 4;
                    player.manaPool[CardColor.Gold] = player.manaPool.GetValueOrDefault(CardColor.Gold, 0) + smMana;
                    AddLog($"Stock Market (rolled {smRoll}): +{smMana} gold mana.");
                    break;

                case "Fair Duel":
                    AddLog("Fair Duel: No equipment to target.");
                    break;
            }
        }

        private void TriggerHealEffects(CardInstance healed, PlayerState owner)
        {
            // Nun: +1/+1 counter on the healed army
            bool nunCounted = false;
            // Runs after every heal, even one of zero, such as Case Studies on an undamaged army.
            // Any Nun on the owner's board adds one counter, and several Nuns still add only one.
            // The Grand Bishop bonus is separate and stacks with Nun.
            foreach (var laneList in owner.lanes)
            {
                foreach (var army in laneList)
                {
                    if (!nunCounted && army.data.name == "Nun")
                    {
                        healed.AddCounters(1);
                        AddLog($"Nun: +1/+1 counter on {healed.data.name}.");
                        nunCounted = true;
                    }
                }
            }
            // Grand Bishop of Gluttony: +2/+2 counters when it is healed
            if (healed.data.name == "Grand Bishop of Gluttony")
            {
                healed.AddCounters(2);
                AddLog("Grand Bishop of Gluttony: +2/+2 counters from healing!");
            }
        }

        // === Keep ===

        public string ActivateKeep(int playerNum, int lane)
        {
            // Checks run in order: Build phase, own turn, lane, keep intact, not yet activated,
            // card assigned, cost payable. Activation reveals the keep and switches on the
            // isActivated checks used by Book Burning, Undertaker's Office and Marketplace.
            if (phase != GamePhase.Build)
                return "Only during Build phase.";
            if (playerNum != currentPlayer)
                return "Not your turn.";

            var player = GetPlayer(playerNum);
            if (lane < 0 || lane >= 3)
                return "Invalid lane.";

            var keep = player.keeps[lane];
            if (keep.IsDestroyed)
                return "Keep is destroyed.";
            if (keep.isActivated)
                return "Keep is already activated.";
            if (keep.card == null)
                return "No keep card assigned.";
            if (!player.CanPayCost(keep.card.manaCost, keep.card.colorlessCost))
                return "Not enough mana.";

            player.PayCost(keep.card.manaCost, keep.card.colorlessCost);
            keep.isActivated = true;
            keep.isRevealed = true;

            EmitEvent(new Animation.GameEvent
            {
                type = Animation.GameEventType.KeepActivated,
                playerNum = playerNum, lane = lane, keep = keep
            });

            AddLog($"{player.name} activates {keep.name} on Lane {lane + 1}.");
            NotifyChanged();
            return null;
        }

        public string UseKeepAbility(int playerNum, int lane, int targetLane = -1, int targetIndex = -1)
        {
            // There is no phase check here. KeepEffects.CanUseClickAbility decides whether the
            // ability is available now. OpposingPlayer is the other seat because playerNum has to
            // equal currentPlayer.
            if (playerNum != currentPlayer)
                return "Not your turn.";

            var player = GetPlayer(playerNum);
            var opp = OpposingPlayer;

            if (lane < 0 || lane >= 3)
                return "Invalid lane.";

            var keep = player.keeps[lane];
            if (!keep.isActivated)
                return "Keep is not activated.";
            if (keep.IsDestroyed)
                return "Keep is destroyed.";
            if (!KeepEffects.CanUseClickAbility(keep, phase))
                return "Ability not available.";

            EmitEvent(new Animation.GameEvent
            {
                type = Animation.GameEventType.KeepAbilityUsed,
                playerNum = playerNum, lane = lane, keep = keep
            });

            // Try simple (non-target) abilities first
            var result = KeepEffects.ExecuteClickAbility(keep, player);
            // A non-null message means KeepEffects handled a simple ability. Null passes control
            // to the targeted abilities. Success is reported even when the targeted handler finds
            // nothing to act on.
            if (result != null)
            {
                AddLog(result);
            }
            else
            {
                // Handle targeted abilities
                ExecuteKeepTargetedAbility(keep, player, opp, targetLane, targetIndex);
            }

            NotifyChanged();
            return null;
        }

        private void ExecuteKeepTargetedAbility(KeepState keep, PlayerState player, PlayerState opp,
                                                  int targetLane, int targetIndex)
        {
            if (keep.card == null) return;
            string keepName = keep.card.name;

            switch (keepName)
            {
                // With targetLane out of range, it hits the front of the first non-empty enemy
                // lane. With a valid lane but an invalid index, it hits that lane's keep for 1.
                case "Bombard Tower":
                    // 1 damage to target enemy army or keep, or first available army
                    if (targetLane >= 0 && targetLane < 3)
                    {
                        if (targetIndex >= 0 && targetIndex < opp.lanes[targetLane].Count)
                        {
                            DealDamageToTarget(opp, targetLane, targetIndex, 1, "Bombard Tower");
                        }
                        else
                        {
                            // Target opponent keep
                            var oppKeep = opp.keeps[targetLane];
                            if (!oppKeep.IsDestroyed)
                            {
                                oppKeep.currentHealth -= 1;
                                AddLog($"Bombard Tower: 1 damage to {oppKeep.name}. ({oppKeep.currentHealth}/{oppKeep.maxHealth})");
                                if (oppKeep.IsDestroyed)
                                {
                                    opp.destroyedKeeps++;
                                    AddLog($"*** {oppKeep.name} was DESTROYED! ***");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Auto: Deal 1 damage to first enemy army
                        DealDamageToFirstEnemy(opp, 1, "Bombard Tower");
                    }
                    break;

                // Targeted heals are up to 2 on a friendly army, or 2 on the lane's own keep,
                // capped at max. Without a lane, it heals the first damaged army in lane order and
                // stops after one.
                case "Infirmary":
                    // Heal 2 damage on target friendly army or keep, or the first damaged army
                    if (targetLane >= 0 && targetLane < 3)
                    {
                        if (targetIndex >= 0 && targetIndex < player.lanes[targetLane].Count)
                        {
                            var target = player.lanes[targetLane][targetIndex];
                            int heal = Math.Min(2, target.damageCounters);
                            target.damageCounters -= heal;
                            AddLog($"Infirmary: Healed {target.data.name} for {heal}.");
                            TriggerHealEffects(target, player);
                        }
                        else
                        {
                            // Heal own keep
                            var ownKeep = player.keeps[targetLane];
                            if (!ownKeep.IsDestroyed && ownKeep.currentHealth < ownKeep.maxHealth)
                            {
                                ownKeep.currentHealth = Math.Min(ownKeep.maxHealth, ownKeep.currentHealth + 2);
                                AddLog($"Infirmary: Healed {ownKeep.name} for 2. ({ownKeep.currentHealth}/{ownKeep.maxHealth})");
                            }
                        }
                    }
                    else
                    {
                        // Auto heal: 2 damage on the first damaged army
                        foreach (var laneList in player.lanes)
                        {
                            foreach (var army in laneList)
                            {
                                if (army.damageCounters > 0)
                                {
                                    int heal = Math.Min(2, army.damageCounters);
                                    army.damageCounters -= heal;
                                    AddLog($"Infirmary: Healed {army.data.name} for {heal}.");
                                    TriggerHealEffects(army, player);
                                    return;
                                }
                            }
                        }
                    }
                    break;

                // The fallback gives both counters to the first army in lane order and returns.
                // With no armies, nothing happens.
                case "Sanctum of Steel":
                    // Place 2 +1/+1 counters on a friendly army
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < player.lanes[targetLane].Count)
                    {
                        var t = player.lanes[targetLane][targetIndex];
                        t.AddCounters(2);
                        AddLog($"Sanctum of Steel: +2/+2 counters on {t.data.name}.");
                    }
                    else
                    {
                        // Auto: first friendly army
                        foreach (var laneList in player.lanes)
                            foreach (var army in laneList)
                            {
                                army.AddCounters(2);
                                AddLog($"Sanctum of Steel: +2/+2 counters on {army.data.name}.");
                                return;
                            }
                    }
                    break;

                case "Grammar School":
                    // Return friendly army to hand
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < player.lanes[targetLane].Count)
                    {
                        var t = player.lanes[targetLane][targetIndex];
                        ReturnArmyToHand(player, t);
                        AddLog($"Grammar School: {t.data.name} returned to hand.");
                    }
                    else
                    {
                        // Auto: return first friendly army
                        for (int l = 0; l < 3; l++)
                        {
                            if (player.lanes[l].Count > 0)
                            {
                                var army = player.lanes[l][0];
                                ReturnArmyToHand(player, army);
                                AddLog($"Grammar School: {army.data.name} returned to hand.");
                                break;
                            }
                        }
                    }
                    break;

                // Deals the friendly army's effective attack from KeepEffects to the front enemy
                // army. Without a target, the army with the highest BaseAttack is chosen, the
                // earliest one winning ties because the comparison is strict, but the damage still
                // uses its effective attack.
                case "Living Catapult":
                    // Strike the first enemy army with a friendly army's attack power
                    if (targetLane >= 0 && targetIndex >= 0 &&
                        targetLane < 3 && targetIndex < player.lanes[targetLane].Count)
                    {
                        var army = player.lanes[targetLane][targetIndex];
                        int atk = KeepEffects.EffectiveAttack(army, player, opp);
                        DealDamageToFirstEnemy(opp, atk, $"Living Catapult ({army.data.name})");
                    }
                    else
                    {
                        // Strike with highest attack army
                        CardInstance best = null;
                        foreach (var laneList in player.lanes)
                            foreach (var army in laneList)
                                if (best == null || army.BaseAttack > best.BaseAttack)
                                    best = army;
                        if (best != null)
                        {
                            int atk = KeepEffects.EffectiveAttack(best, player, opp);
                            DealDamageToFirstEnemy(opp, atk, $"Living Catapult ({best.data.name})");
                        }
                    }
                    break;

                // Puts the first Human army in hand into the first lane with room, exhausted, and
                // runs its enter effect without paying its mana cost. If every lane is full, no
                // Human can be placed and only the "no human army" line is logged.
                case "Army Logistics":
                    // Play a Human army from your hand to a lane
                    for (int h = 0; h < player.hand.Count; h++)
                    {
                        var card = player.hand[h];
                        if (card.cardType == CardType.Army && (card.subtype ?? "").Contains("Human"))
                        {
                            // Find the first lane with space
                            for (int l = 0; l < 3; l++)
                            {
                                if (player.lanes[l].Count < 4)
                                {
                                    player.hand.RemoveAt(h);
                                    var instance = new CardInstance(card, l) { isExhausted = true };
                                    player.lanes[l].Add(instance);
                                    ExecuteETBEffect(instance, player, l);
                                    AddLog($"Army Logistics: {card.name} deployed to Lane {l + 1}.");
                                    return;
                                }
                            }
                        }
                    }
                    AddLog("Army Logistics: No human army to play.");
                    break;

                // Spends 1 Gold, then rolls. A 1 deals 1 to each own army, 2 to 3 draws a card, 4
                // to 5 deals 2, and 6 deals 4 to the front enemy army. Without Gold,
                // hasUsedAbility is cleared so the keep can be used again.
                case "Melting Pot":
                    // Spend 1 gold from mana pool. If player has less than 1 gold, refund.
                    int goldCount = player.manaPool.GetValueOrDefault(CardColor.Gold, 0);
                    if (goldCount >= 1)
                    {
                        player.manaPool[CardColor.Gold] -= 1; // deduct board mana
                        int roll = RollDie(player);
                        if (roll == 1)
                        {
                            // 1 damage to all your armies
                            foreach (var laneList in player.lanes)
                                foreach (var army in laneList)
                                    army.damageCounters += 1;
                            AddLog("Melting Pot (rolled 1): 1 damage to all your armies!");
                            CleanupDeadArmies(player);
                        }
                        else if (roll <= 3)
                        {
                            player.DrawCard();
                            AddLog($"Melting Pot (rolled {roll}): Drew a card.");
                        }
                        else if (roll <= 5)
                        {
                            DealDamageToFirstEnemy(opp, 2, $"Melting Pot (rolled {roll})");
                        }
                        else
                        {
                            DealDamageToFirstEnemy(opp, 4, $"Melting Pot (rolled {roll})");
                        }
                    }
                    else
                    {
                        AddLog("Melting Pot: Not enough gold mana.");
                        // Refund the activation
                        keep.hasUsedAbility = false;
                    }
                    break;
            }
        }

        // === Combat ===

        public string DeclareAttacker(int playerNum, int lane, int armyIndex)
        {
            // Checks run in order: phase, turn, lane, index, exhaustion, CombatSystem.CanAttack,
            // and duplicate declaration. Declaring exhausts the army at once, so it cannot be
            // declared again this turn.
            if (phase != GamePhase.Attack)
                return "Only during Attack phase.";
            if (playerNum != currentPlayer)
                return "Not your turn.";

            var player = GetPlayer(playerNum);
            if (lane < 0 || lane >= 3) return "Invalid lane.";
            if (armyIndex < 0 || armyIndex >= player.lanes[lane].Count) return "Invalid army.";

            var army = player.lanes[lane][armyIndex];
            if (army.isExhausted) return "Army is exhausted.";
            if (!CombatSystem.CanAttack(army)) return "Walls cannot attack.";

            foreach (var a in pendingAttackers)
            {
                if (a.army == army) return "Already declared as attacker.";
            }

            army.isExhausted = true;
            // DoResolveCombat works from the stored army reference. armyIndex is the position at
            // declaration and is passed on for the animation.
            pendingAttackers.Add(new AttackerInfo
            {
                lane = lane,
                armyIndex = armyIndex,
                armyName = army.data.name,
                army = army
            });

            EmitEvent(new Animation.GameEvent
            {
                type = Animation.GameEventType.AttackDeclared,
                playerNum = playerNum, lane = lane, armyIndex = armyIndex, card = army.data
            });

            AddLog($"{army.data.name} attacks on Lane {lane + 1}!");
            NotifyChanged();
            return null;
        }

        public string DeclareBlocker(int playerNum, int lane, int blockerIndex, int attackerIndex)
        {
            // Only the player whose turn it is not may block. A later block on the same attacker
            // overwrites the blocker fields, so each attacker keeps one blocker.
            if (phase != GamePhase.Block)
                return "Only during Block phase.";
            if (playerNum == currentPlayer)
                return "Defender must block.";

            var player = GetPlayer(playerNum);
            if (blockerIndex < 0 || blockerIndex >= player.lanes[lane].Count)
                return "Invalid army.";
            if (attackerIndex < 0 || attackerIndex >= pendingAttackers.Count)
                return "Invalid attacker.";

            var blocker = player.lanes[lane][blockerIndex];
            if (blocker.isExhausted) return "Blocker is exhausted.";

            var attacker = pendingAttackers[attackerIndex];
            if (attacker.lane != lane) return "Blocker must be in the same lane.";
            if (blocker.cannotBlockThisTurn) return "Blocker cannot block this turn.";
            if (!CombatSystem.CanBlock(attacker.army, blocker)) return "Only Flying or Reach can block a flying army.";

            // The blocker's reference and position are stored on the attacker entry.
            // AutoSkipPhases treats an entry with a blocker as already blocked, and
            // DoResolveCombat uses the blocker to pick the fight.
            attacker.blocker = blocker;
            attacker.blockedBy = blocker.data.name;
            attacker.blockerLane = lane;
            attacker.blockerIndex = blockerIndex;

            EmitEvent(new Animation.GameEvent
            {
                type = Animation.GameEventType.BlockDeclared,
                playerNum = playerNum, lane = lane, armyIndex = blockerIndex
            });

            AddLog($"{blocker.data.name} blocks {attacker.armyName}!");
            NotifyChanged();
            return null;
        }

        public string DeclareArmyAttacker(int playerNum, int lane, int armyIndex, int targetArmyIndex)
        {
            // Aims one attacker at a specific exhausted enemy army in the same lane. The entry
            // goes into the same pending list with targetIsArmy set, and DoResolveCombat treats it
            // as an army fight unless a blocker was also assigned.
            if (phase != GamePhase.Attack)
                return "Only during Attack phase.";
            if (playerNum != currentPlayer)
                return "Not your turn.";

            var player = GetPlayer(playerNum);
            var opp = OpposingPlayer;
            if (lane < 0 || lane >= 3) return "Invalid lane.";
            if (armyIndex < 0 || armyIndex >= player.lanes[lane].Count) return "Invalid army.";
            if (targetArmyIndex < 0 || targetArmyIndex >= opp.lanes[lane].Count) return "Invalid target army.";

            var attackerArmy = player.lanes[lane][armyIndex];
            if (attackerArmy.isExhausted) return "Army is exhausted.";
            if (!CombatSystem.CanAttack(attackerArmy)) return "Walls cannot attack.";

            var targetArmy = opp.lanes[lane][targetArmyIndex];
            if (!targetArmy.isExhausted) return "Only exhausted armies can be attacked.";

            // Check not already declared
            foreach (var a in pendingAttackers)
            {
                if (a.army == attackerArmy) return "Already declared as attacker.";
            }

            attackerArmy.isExhausted = true;
            pendingAttackers.Add(new AttackerInfo
            {
                lane = lane,
                armyIndex = armyIndex,
                armyName = attackerArmy.data.name,
                army = attackerArmy,
                targetIsArmy = true,
                targetArmy = targetArmy,
                targetArmyIndex = targetArmyIndex
            });

            EmitEvent(new Animation.GameEvent
            {
                type = Animation.GameEventType.AttackDeclared,
                playerNum = playerNum, lane = lane, armyIndex = armyIndex, card = attackerArmy.data
            });

            AddLog($"{attackerArmy.data.name} attacks {targetArmy.data.name}!");
            NotifyChanged();
            return null;
        }

        public string DoResolveCombat()
        {
            // Allowed in Attack as well as Damage, so combat can be resolved before blocks.
            // Refuses when there are no attackers or when combat was already resolved this turn.
            if (phase != GamePhase.Damage && phase != GamePhase.Attack)
                return "Only during Damage phase.";
            if (pendingAttackers.Count == 0) return "No attackers.";
            if (combatResolved) return "Combat already resolved.";

            // Build combat animation data BEFORE resolving
            var combatResults = new List<Animation.CombatEventData>();
            // Predicts outcomes for the animation before any state changes, using effective stats
            // from KeepEffects. Attackers that are null or already dead get no entry.
            foreach (var attacker in pendingAttackers)
            {
                if (attacker.army == null || attacker.army.IsDead)
                    continue;

                var evt = new Animation.CombatEventData
                {
                    attackerData = attacker.army.data,
                    attackerLane = attacker.lane,
                    attackerIndex = attacker.armyIndex
                };

                // In a blocked fight, each side deals its effective attack to the other and dies
                // when its defense minus the incoming attack is 0 or less. Example: a 3/2 attacker
                // against a 2/4 blocker leaves the blocker at 4-3=1, alive, and the attacker at
                // 2-2=0, dead.
                if (attacker.blocker != null && !attacker.blocker.IsDead)
                {
                    evt.defenderData = attacker.blocker.data;
                    evt.defenderLane = attacker.blockerLane;
                    evt.defenderIndex = attacker.blockerIndex;

                    int aAtk = KeepEffects.EffectiveAttack(attacker.army, CurrentPlayer, OpposingPlayer);
                    int bAtk = KeepEffects.EffectiveAttack(attacker.blocker, OpposingPlayer, CurrentPlayer);
                    evt.damageToDefender = aAtk;
                    evt.damageToAttacker = bAtk;

                    int bDef = KeepEffects.EffectiveDefense(attacker.blocker, OpposingPlayer, CurrentPlayer);
                    int aDef = KeepEffects.EffectiveDefense(attacker.army, CurrentPlayer, OpposingPlayer);
                    evt.defenderDied = (bDef - aAtk) <= 0;
                    evt.attackerDied = (aDef - bAtk) <= 0;
                }
                else if (attacker.targetIsArmy && attacker.targetArmy != null && !attacker.targetArmy.IsDead)
                {
                    evt.isArmyTarget = true;
                    evt.defenderData = attacker.targetArmy.data;
                    evt.defenderLane = attacker.lane;
                    evt.defenderIndex = attacker.targetArmyIndex;

                    int aAtk = KeepEffects.EffectiveAttack(attacker.army, CurrentPlayer, OpposingPlayer);
                    int tAtk = KeepEffects.EffectiveAttack(attacker.targetArmy, OpposingPlayer, CurrentPlayer);
                    evt.damageToDefender = aAtk;
                    evt.damageToAttacker = tAtk;

                    int tDef = KeepEffects.EffectiveDefense(attacker.targetArmy, OpposingPlayer, CurrentPlayer);
                    int aDef = KeepEffects.EffectiveDefense(attacker.army, CurrentPlayer, OpposingPlayer);
                    evt.defenderDied = (tDef - aAtk) <= 0;
                    evt.attackerDied = (aDef - tAtk) <= 0;
                }
                else
                {
                    // Unblocked attacks predict damage to the lane's keep. Example: a keep at 5
                    // hit for 5 gives 5-5=0, so keepDestroyed is true. keepDamaged is false when
                    // that keep is already destroyed.
                    int atk = KeepEffects.EffectiveAttack(attacker.army, CurrentPlayer, OpposingPlayer);
                    var defender = OpposingPlayer;
                    var oppKeepState = defender.keeps[attacker.lane];
                    evt.keepDamaged = !oppKeepState.IsDestroyed;
                    evt.keepDamageAmount = atk;
                    evt.keepOldHP = oppKeepState.currentHealth;
                    evt.keepName = oppKeepState.name;
                    evt.keepDestroyed = (oppKeepState.currentHealth - atk) <= 0;
                }

                combatResults.Add(evt);
            }

            // Emit the combat event
            EmitEvent(new Animation.GameEvent {
                type = Animation.GameEventType.CombatResolved,
                playerNum = currentPlayer,
                combatResults = combatResults
            });

            // CombatSystem does the actual resolution, with ExecuteDeathTrigger passed in so Death
            // keywords and Undertaker's Office fire for armies killed in combat. Its results are
            // computed apart from the prediction above.
            var results = CombatSystem.ResolveCombat(pendingAttackers, CurrentPlayer, OpposingPlayer, ExecuteDeathTrigger);
            foreach (var r in results) AddLog(r);

            // Marking combat resolved and clearing the list stop AdvancePhase and AutoSkipPhases
            // from resolving the same fight again. The win check then catches keeps destroyed in
            // combat.
            combatResolved = true;
            pendingAttackers.Clear();

            CheckWinCondition();

            NotifyChanged();
            return null;
        }

        // === Resource Tokens ===

        public string UseResourceToken(int playerNum, CardColor color)
        {
            // No phase or turn check. The token can be used once and adds one mana of any chosen
            // color to the pool.
            var player = GetPlayer(playerNum);
            if (!player.resourceToken)
                return "No resource token available.";

            player.manaPool[color] += 1;
            player.resourceToken = false;
            AddLog($"{player.name} uses resource token for 1 {ColorUtil.ColorNames[color]}.");
            NotifyChanged();
            return null;
        }

        // === Mana Conversion (Gold discounting) ===

        public string ConvertMana(int playerNum, CardColor fromColor, CardColor toColor, CardColor? fromColor2 = null)
        {
            if (fromColor == toColor && !fromColor2.HasValue)
                return "Source and target color must be different.";

            var player = GetPlayer(playerNum);

            // Gold -> Color conversion
            if (fromColor == CardColor.Gold && toColor != CardColor.Gold)
            {
                // Check for Marketplace keep (discounted 1 gold)
                bool hasMarketplace = false;
                // Gold to a color costs 2 Gold, or 1 with an active, intact Marketplace. Example:
                // with 3 Gold and no Marketplace, the pool ends with 1 Gold and 1 of the target
                // color.
                foreach (var k in player.keeps)
                {
                    if (k.isActivated && !k.IsDestroyed && k.card?.name == "Marketplace")
                    {
                        hasMarketplace = true;
                        break;
                    }
                }

                int goldCost = hasMarketplace ? 1 : 2;
                if (player.manaPool.GetValueOrDefault(CardColor.Gold, 0) < goldCost)
                    return $"Not enough Gold mana (need {goldCost}).";

                player.manaPool[CardColor.Gold] -= goldCost;
                player.manaPool[toColor] = player.manaPool.GetValueOrDefault(toColor, 0) + 1;

                EmitEvent(new Animation.GameEvent {
                    type = Animation.GameEventType.ManaConverted,
                    playerNum = playerNum, fromColor = fromColor, toColor = toColor
                });
                AddLog($"{player.name} converts {goldCost} Gold mana into 1 {ColorUtil.ColorNames[toColor]} mana.");
            }
            // 2 Color -> Gold conversion
            else if (toColor == CardColor.Gold && fromColor != CardColor.Gold)
            {
                // For Gold, a mixed pair needs one of each color. When fromColor2 is absent or
                // equals fromColor, two of fromColor are needed. Example: 1 of each of two colors,
                // or 2 of one color, makes 1 Gold.
                if (fromColor2.HasValue && fromColor2.Value != fromColor)
                {
                    // Mixed colors: 1 of fromColor + 1 of fromColor2 -> 1 Gold
                    CardColor fromColor2Value = fromColor2.Value;
                    if (player.manaPool.GetValueOrDefault(fromColor, 0) < 1)
                        return $"Not enough {ColorUtil.ColorNames[fromColor]} mana (need 1).";
                    if (player.manaPool.GetValueOrDefault(fromColor2Value, 0) < 1)
                        return $"Not enough {ColorUtil.ColorNames[fromColor2Value]} mana (need 1).";

                    player.manaPool[fromColor] -= 1;
                    player.manaPool[fromColor2Value] -= 1;
                    player.manaPool[CardColor.Gold] = player.manaPool.GetValueOrDefault(CardColor.Gold, 0) + 1;

                    EmitEvent(new Animation.GameEvent {
                        type = Animation.GameEventType.ManaConverted,
                        playerNum = playerNum, fromColor = fromColor, fromColor2 = fromColor2Value, toColor = toColor
                    });
                    AddLog($"{player.name} converts 1 {ColorUtil.ColorNames[fromColor]} + 1 {ColorUtil.ColorNames[fromColor2Value]} into 1 Gold mana.");
                }
                else
                {
                    // Single color: 2 of fromColor -> 1 Gold
                    if (player.manaPool.GetValueOrDefault(fromColor, 0) < 2)
                        return $"Not enough {ColorUtil.ColorNames[fromColor]} mana (need 2).";

                    player.manaPool[fromColor] -= 2;
                    player.manaPool[CardColor.Gold] = player.manaPool.GetValueOrDefault(CardColor.Gold, 0) + 1;

                    EmitEvent(new Animation.GameEvent {
                        type = Animation.GameEventType.ManaConverted,
                        playerNum = playerNum, fromColor = fromColor, toColor = toColor
                    });
                    AddLog($"{player.name} converts 2 {ColorUtil.ColorNames[fromColor]} mana into 1 Gold mana.");
                }
            }
            else
            {
                // Any pair without Gold on exactly one side is refused, so color to color and Gold
                // to Gold both fail here.
                return "Only Gold<->Color conversion allowed.";
            }

            NotifyChanged();
            return null;
        }

        // === Resurrect (1/day keyword) ===

        public string Resurrect(int playerNum, int graveyardIndex, int lane)
        {
            // Checks run in order: phase, turn, graveyard index, lane, lane space, card type, then
            // whether the card was already resurrected. Then the Resurrect keyword, the colored
            // resources and the mana are checked.
            if (phase != GamePhase.Build)
                return "Only during Build phase.";
            if (playerNum != currentPlayer)
                return "Not your turn.";

            var player = GetPlayer(playerNum);
            if (graveyardIndex < 0 || graveyardIndex >= player.graveyard.Count)
                return "Invalid graveyard index.";
            if (lane < 0 || lane >= 3)
                return "Invalid lane.";
            if (player.lanes[lane].Count >= 4)
                return "Lane is full.";

            var entry = player.graveyard[graveyardIndex];
            var card = entry.card;
            if (card.cardType != CardType.Army)
                return "Only armies can be resurrected.";
            if (entry.resurrectUsed)
                return "This card has already been resurrected once.";

            // Find Resurrect N from keywords
            int resurrectCost = -1;
            // The keyword looks like "Resurrect:" followed by a number. Substring(10) skips
            // exactly that ten-character prefix, and only the first matching keyword is read.
            foreach (var kw in card.keywords)
            {
                if (kw.StartsWith("Resurrect:", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(kw.Substring(10), out resurrectCost);
                    break;
                }
            }
            if (resurrectCost < 0)
                return "This card does not have Resurrect.";

            // Count available resources of the matching color
            int available = 0;
            // Beyond the mana cost, the player needs at least three untapped resources of the
            // card's primary color. This is only a count. No resources are tapped here.
            foreach (var slot in player.resources)
            {
                if (!slot.tapped && slot.color == card.primaryColor)
                    available++;
            }
            if (available < 3)
                return $"Need 3 {ColorUtil.ColorNames[card.primaryColor]} resources (have {available}).";

            // Check mana cost
            var resCost = new Dictionary<CardColor, int>
            {
                { card.primaryColor, resurrectCost }
            };
            if (!player.CanPayCost(resCost, 0))
                return $"Not enough mana (need {resurrectCost} {ColorUtil.ColorNames[card.primaryColor]}).";

            player.PayCost(resCost, 0);

            // Remove card from graveyard
            player.graveyard.RemoveAt(graveyardIndex);

            // Place on board
            var instance = new CardInstance(card, lane) { isExhausted = true, resurrectUsed = true };
            // The instance is marked resurrectUsed, and CleanupDeadArmies passes that flag back to
            // the graveyard entry, so each card can be resurrected once.
            player.lanes[lane].Add(instance);
            ExecuteETBEffect(instance, player, lane);

            AddLog($"{player.name} resurrects {card.name} to Lane {lane + 1}!");
            NotifyChanged();
            return null;
        }

        // === Recuperate (resource area ability) ===

        public string Recuperate(int playerNum, int resourceIndex, int lane)
        {
            // Brings a card from the resource area into play. Armies go to a lane, and tactics
            // resolve with no target. The resource slot is used up.
            if (phase != GamePhase.Build)
                return "Only during Build phase.";
            if (playerNum != currentPlayer)
                return "Not your turn.";

            var player = GetPlayer(playerNum);
            if (resourceIndex < 0 || resourceIndex >= player.resources.Count)
                return "Invalid resource index.";
            if (lane < 0 || lane >= 3)
                return "Invalid lane.";

            var slot = player.resources[resourceIndex];
            var card = slot.card;
            if (card == null) return "No card data.";

            // Find Recuperate N from keywords
            int recuperateCost = -1;
            foreach (var kw in card.keywords)
            {
                if (kw.StartsWith("Recuperate:", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(kw.Substring(11), out recuperateCost);
                    break;
                }
            }
            if (recuperateCost < 0)
                return "This card does not have Recuperate.";

            // The cost is colorless only: an empty color table plus recuperateCost generic mana.
            // The "Recuperate:" prefix is eleven characters, which Substring(11) skips.
            var cost = new Dictionary<CardColor, int>();
            if (!player.CanPayCost(cost, recuperateCost))
                return $"Not enough mana (need {recuperateCost} colorless).";

            // Armies need lane space, checked after mana but before paying. Tactics run
            // ExecuteCardEffect with the default -1 targets, so targeted tactics take their
            // no-target branch. Other card types are refused before anything is paid.
            if (card.cardType == CardType.Army)
            {
                if (player.lanes[lane].Count >= 4)
                    return "Lane is full.";

                player.PayCost(cost, recuperateCost);
                player.resources.RemoveAt(resourceIndex);
                var instance = new CardInstance(card, lane) { isExhausted = true };
                player.lanes[lane].Add(instance);
                ExecuteETBEffect(instance, player, lane);
                AddLog($"{player.name} recuperates {card.name} to Lane {lane + 1}!");
            }
            else if (card.cardType == CardType.Tactic)
            {
                player.PayCost(cost, recuperateCost);
                player.resources.RemoveAt(resourceIndex);
                player.AddToGraveyard(card);
                ExecuteCardEffect(card, player);
                AddLog($"{player.name} recuperates Tactic: {card.name}!");
            }
            else
            {
                return "Cannot recuperate this card type.";
            }

            NotifyChanged();
            return null;
        }

        // === Jump (upkeep ability for jump armies) ===

        public string JumpArmy(int playerNum, int lane, int armyIndex, int targetLane)
        {
            // Upkeep only. The army moves exactly one lane left or right, so lanes 0 and 2 cannot
            // swap directly. The army's lane field is updated, and the move does not exhaust it.
            if (phase != GamePhase.Upkeep)
                return "Jump only during Upkeep phase.";
            if (playerNum != currentPlayer)
                return "Not your turn.";

            var player = GetPlayer(playerNum);
            if (lane < 0 || lane >= 3)
                return "Invalid source lane.";
            if (armyIndex < 0 || armyIndex >= player.lanes[lane].Count)
                return "Invalid army.";
            if (targetLane < 0 || targetLane >= 3)
                return "Invalid target lane.";
            if (Math.Abs(targetLane - lane) != 1)
                return "Jump only to adjacent lanes.";
            if (player.lanes[targetLane].Count >= 4)
                return "Target lane is full.";

            var army = player.lanes[lane][armyIndex];
            if (!army.HasKeyword("Jump"))
                return "This army does not have Jump.";

            player.lanes[lane].RemoveAt(armyIndex);
            army.lane = targetLane;
            player.lanes[targetLane].Add(army);
            AddLog($"{army.data.name} jumps from Lane {lane + 1} to Lane {targetLane + 1}!");
            NotifyChanged();
            return null;
        }

        // === Tap/Untap Individual Resource ===

        public string TapSingleResource(int playerNum, int resourceIndex)
        {
            // The color is read after a successful tap, for the animation. For an index past the
            // end of resources, Gold is reported.
            var player = GetPlayer(playerNum);
            if (player.TapResource(resourceIndex))
            {
                CardColor color = resourceIndex < player.resources.Count ? player.resources[resourceIndex].color : CardColor.Gold;
                EmitEvent(new Animation.GameEvent
                {
                    type = Animation.GameEventType.ManaTapped,
                    playerNum = playerNum, resourceIndex = resourceIndex, manaColor = color
                });
                NotifyChanged();
                return null;
            }
            return "Resource could not be tapped.";
        }

        /// <summary>
        /// No phase or turn check here. Success depends only on PlayerState.UntapResource, and
        /// listeners are told only when it succeeds.
        /// </summary>
        public string UntapSingleResource(int playerNum, int resourceIndex)
        {
            var player = GetPlayer(playerNum);
            if (player.UntapResource(resourceIndex))
            {
                NotifyChanged();
                return null;
            }
            return "Resource could not be untapped.";
        }
    }
}
