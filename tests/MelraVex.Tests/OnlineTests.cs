/*
 * Runs the game's online flow against the server that ServerFixture provides, shared by all tests
 * of the class. The game's own player goes through the register, login, lobby and game screens,
 * while the second player, bob, is driven directly through AuthClient and his own WebSocketClient.
 * The constructor registers a fresh bob for each test and then logs the game out again. Until
 * advances host time and bob's socket together, so both sides see each server message. Bob's
 * messages are kept as parsed JSON; Await takes them out one at a time by type, and StartGame
 * chains lobby, challenge, acceptance and game connection until both sides hold a game state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelraVex.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace MelraVex.Tests
{
    /// <summary>
    /// Online play against the server stand-in: one player on the game's screens, the other
    /// ("bob") on the game's AuthClient and WebSocketClient with a session of his own.
    /// </summary>
    public class OnlineTests : GameTest, IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Counts names across all tests of the class, and both bob and the game's player take a
        /// number, so every name registered on the shared server is new.
        /// </summary>
        static int users;
        readonly Peer bob;

        /// <summary>The second player: his own token, his own socket, the messages he got.</summary>
        class Peer
        {
            public string Name, Token;
            public WebSocketClient Ws;
            public readonly List<JObject> Got = new List<JObject>();

            public void Connect(string endpoint)
            {
                // Any earlier socket is disposed first, so moving bob from the lobby to the game
                // endpoint leaves him with one live connection.
                Ws?.Dispose();
                Ws = new WebSocketClient();
                // The disconnect notice is a plain string, not JSON, so it is left out instead of
                // being parsed.
                Ws.OnMessage += m => { if (m != "__ws_disconnected__") Got.Add(JObject.Parse(m)); };
                // The client reads the session's token as it connects; the game's own is put back.
                var own = NetworkConfig.AuthToken;
                NetworkConfig.AuthToken = Token;
                Ws.Connect(NetworkConfig.WsUrl + endpoint);
                NetworkConfig.AuthToken = own;
            }

            public void Send(object msg) => Ws.Send(JsonConvert.SerializeObject(msg));
        }

        public OnlineTests(ServerFixture server)
        {
            // Registering through AuthClient logs the shared NetworkConfig in as bob; his token is
            // copied and NetworkConfig cleared, so every test starts with the game's player logged
            // out.
            bob = new Peer { Name = $"bob{++users}" };
            // The callback ignores the result; the wait that follows fails the test if the
            // registration never logs in.
            Gm.StartCoroutine(AuthClient.Register(bob.Name, "pw", "pw", bob.Name, (ok, error) => { }));
            Until(() => NetworkConfig.IsLoggedIn);
            bob.Token = NetworkConfig.AuthToken;
            NetworkConfig.Clear();
        }

        public override void Dispose()
        {
            // Bob's socket is closed before the shared teardown.
            bob.Ws?.Dispose();
            base.Dispose();
        }

        void Until(Func<bool> done)
        {
            // At most 100 steps of 0.1 seconds of host time, with bob's queued messages handled in
            // each step; the final assert fails the test if the condition never held.
            for (int i = 0; i < 100 && !done(); i++)
            {
                Host.RunFor(0.1f);
                bob.Ws?.ProcessMessages();
            }
            Assert.True(done());
        }

        JObject Await(string type)
        {
            // Only the first matching message is removed, so a second Await for the same type
            // waits for a new one instead of reading the old one again.
            Until(() => bob.Got.Any(m => (string)m["type"] == type));
            var msg = bob.Got.First(m => (string)m["type"] == type);
            bob.Got.Remove(msg);
            return msg;
        }

        /// <summary>The last state bob got.</summary>
        JToken BobState() => bob.Got.LastOrDefault(m => (string)m["type"] == "game_state")?["state"];

        /// <summary>Registers the game's player on the screens and opens the lobby, with bob in it.</summary>
        string ToLobby()
        {
            string name = $"anna{++users}";
            // Bob joins the lobby before the game's player registers, so the lobby the game opens
            // already lists him as the one other player online.
            bob.Connect(NetworkConfig.LobbyWsEndpoint);
            Do("click Register");
            Do($"type UsernameInput {name}");
            Do("type PasswordInput pw");
            Do("type Password2Input pw");
            Do("click Register");
            Until(() => Screen().Contains("<Online Lobby>"));
            Do("click Online Lobby");
            Until(() => Screen().Contains("1 players online") && Screen().Contains(bob.Name));
            return name;
        }

        /// <summary>The game's player challenges bob, bob accepts, and both open the game.</summary>
        int StartGame()
        {
            ToLobby();
            Do("click Herausfordern");
            var challenge = Await("challenge_received");
            // Bob accepts through his lobby socket; the game_starting reply carries the id that
            // the game endpoint's format needs.
            bob.Send(new { type = "challenge_respond", challenge_id = (int)challenge["challenge_id"], accept = true });
            int gameId = (int)Await("game_starting")["game_id"];
            bob.Connect(string.Format(NetworkConfig.GameWsEndpoint, gameId));
            // Both sides must hold a state before a test plays: the game's online game and a
            // game_state message for bob.
            Until(() => Gm.onlineGame?.CurrentState != null && BobState() != null);
            MelraVex.Animation.AnimationManager.Instance.skipAnimations = true;
            return gameId;
        }

        [Fact]
        public void Register_OpensMainMenu_OrShowsWhyNot()
        {
            Do("click Register");
            Do($"type UsernameInput {bob.Name}");
            Do("type PasswordInput pw");
            // The mismatch is shown at once, with no wait on the server, because the check takes
            // place before any request is sent.
            Do("type Password2Input other");
            Do("click Register");
            Assert.Contains("Passwords do not match.", Screen());

            Do("type Password2Input pw");
            Do("click Register");
            // Bob's name was registered in the constructor, so the server refuses it.
            Until(() => Screen().Contains("Username already taken."));

            Do($"type UsernameInput new{bob.Name}");
            Do("click Register");
            Until(() => Screen().Contains("<Online Lobby>"));
            Assert.Contains($"Eingeloggt als: new{bob.Name}", Screen());
        }

        [Fact]
        public void Login_WrongPasswordShowsServersError_RightOneOpensMainMenu()
        {
            // Bob's account from the constructor is used, so only the password decides between the
            // error and the menu.
            Do($"type UsernameInput {bob.Name}");
            Do("type PasswordInput wrong");
            Do("click Login");
            Until(() => Screen().Contains("Wrong password."));

            Do("type PasswordInput pw");
            Do("click Login");
            Until(() => Screen().Contains("<Online Lobby>"));
        }

        [Fact]
        public void Lobby_BothPlayersSeeEachOther()
        {
            string anna = ToLobby();
            Assert.Contains("<Herausfordern>", Screen());
            // Bob learns of the new player through a user_joined message that carries the display
            // name.
            Until(() => bob.Got.Any(m => (string)m["type"] == "user_joined" && (string)m["user"]["display_name"] == anna));
        }

        [Fact]
        public void Lobby_LeftThroughEscapeMenu_OthersNoLongerSeeThePlayer()
        {
            ToLobby();
            Do("key Escape");
            Do("click Main Menu");
            Await("user_left");
        }

        [Fact]
        public void Challenge_Declined_ChallengerIsTold()
        {
            ToLobby();
            Do("click Herausfordern");
            Assert.Contains($"Warte auf Antwort von {bob.Name}...", Screen());
            var challenge = Await("challenge_received");
            bob.Send(new { type = "challenge_respond", challenge_id = (int)challenge["challenge_id"], accept = false });
            Until(() => Screen().Contains($"{bob.Name} hat abgelehnt."));
        }

        [Fact]
        public void Challenge_Accepted_BothOpenTheSameGame_EachSeesOnlyTheirHand()
        {
            int gameId = StartGame();
            Assert.Equal(gameId, Gm.onlineGame.GameId);
            Assert.Equal(gameId, (int)BobState()["game_id"]);

            // The challenger is player 1: own hand face up on the screen, bob's hidden.
            Assert.Equal(1, Gm.myPlayerNum);
            // The game's view of player 2's hand has only "?" cards.
            Assert.All(Gm.player2.hand, c => Assert.Equal("?", c.name));
            Assert.Contains(Gm.player1.hand[0].name, Screen());
            // Bob's state read as the game reads it: his hand face up, the challenger's hidden.
            var (p1, p2) = StateConverter.ConvertPlayers(BobState().ToObject<ServerGameState>(), 2);
            Assert.All(p1.hand, c => Assert.Equal("?", c.name));
            Assert.Equal(7, p2.hand.Count(c => c.name != "?"));
        }

        [Fact]
        public void PlayerOnTurn_PlaysResourceAndArmy_AdvancesPhases_BothSeeIt()
        {
            StartGame();
            // Whole rounds are passed until player 1 holds a free army that lives (nearly always at
            // once); a 0/0 one dies as it enters.
            CardData army;
            // A free army with defence above 0 is needed, so that playing it costs no resources
            // and it does not die on entry.
            while ((army = Gm.player1.hand.Find(c => c.cardType == CardType.Army && c.defense > 0 && c.TotalManaCost == 0)) == null)
            {
                // Two advances by each side hand the turn over and back, and player 1 draws a new
                // card in the next upkeep.
                Do("click Weiter >>");
                Do("click Weiter >>");
                Until(() => Gm.currentPlayer == 2);
                bob.Send(new { type = "game_action", action = "advance_phase" });
                bob.Send(new { type = "game_action", action = "advance_phase" });
                Until(() => Gm.currentPlayer == 1);
            }
            // Any other card can serve as the resource; its primary colour decides the name of the
            // menu option.
            var resource = Gm.player1.hand.First(c => c != army);

            Do($"click {resource.name}");
            Do($"click Play as {ColorUtil.ColorNames[resource.primaryColor]} resource");
            // Entry "1" of bob's players is player 1, so the resource has reached both the game
            // and bob.
            Until(() => Gm.player1.resources.Count > 0 && BobState()["players"]["1"]["has_played_resource"].Value<bool>());

            Do("click Weiter >>");
            Until(() => Gm.phase == GamePhase.Build && (string)BobState()["phase"] == "build");

            Do($"click {army.name}");
            Do("click Play on lane 2");
            Until(() => Gm.player1.lanes[1].Count == 1 && BobState()["players"]["1"]["lanes"][1].Count() == 1);
            Assert.Equal(army.name, Gm.player1.lanes[1][0].data.name);
            Assert.Equal(army.name, (string)BobState()["players"]["1"]["lanes"][1][0]["name"]);
        }

        [Fact]
        public void WaitingPlayer_IsOfferedNoAttackWithTheOpponentsArmy()
        {
            StartGame();
            // Rounds are passed until bob holds a free army that lives (nearly always at once); he
            // plays it. A 0/0 one, such as Existential Mess with no undead to destroy, dies at once.
            int index;
            do
            {
                Do("click Weiter >>");
                Do("click Weiter >>");
                Until(() => Gm.currentPlayer == 2);
                // Bob's own hand is face up in his state, so the army is found there: type army,
                // defence above 0 and 0 in every colour of mana_cost.
                index = BobState()["players"]["2"]["hand"].ToList().FindIndex(c => (string)c["card_type"] == "army"
                    && (int)c["defense"] > 0 && c["mana_cost"].Children<JProperty>().All(p => (int)p.Value == 0));
                // The first advance takes bob to the build phase, where play_army is allowed in
                // lane 0; the second one ends his turn.
                bob.Send(new { type = "game_action", action = "advance_phase" });
                if (index >= 0) bob.Send(new { type = "game_action", action = "play_army", hand_index = index, lane = 0 });
                bob.Send(new { type = "game_action", action = "advance_phase" });
                Until(() => Gm.currentPlayer == 1);
            } while (index < 0);

            // In the next round player 1 passes, and bob's army then holds his attack phase.
            Do("click Weiter >>");
            Do("click Weiter >>");
            Until(() => Gm.currentPlayer == 2);
            bob.Send(new { type = "game_action", action = "advance_phase" });
            Until(() => Gm.phase == GamePhase.Attack);
            // The opponent's army is clicked during his attack phase, and the game's player must
            // be offered no attack with it.
            Do($"click Army_{Gm.player2.lanes[0][0].data.name}");
            Assert.DoesNotContain("angreifen", Screen());
            Do("click Cancel");
            Do("click P1KeepSlot");
            // A click on the own keep slot shows the keep's card marked as Hidden.
            Assert.Contains($"Hidden {Gm.player1.keeps[0].name}", Screen());   // the own keep's card
        }

        [Fact]
        public void StateFromServer_ChangesAreAnimatedOnTheBoard()
        {
            StartGame();
            var animations = MelraVex.Animation.AnimationManager.Instance;
            // Animations are turned back on so that the state the server returns is played on the
            // board.
            animations.skipAnimations = false;
            // What the Weiter button sends; the phase change that comes back plays on the board.
            Gm.ExecuteAction("advance_phase", null, null);
            Until(() => animations.IsAnimating);
        }

        [Fact]
        public void MoveOutOfTurn_IsRefusedWithServersError()
        {
            StartGame();
            // Bob is player 2 and the game starts in player 1's upkeep, so the server refuses his
            // advance and the phase stays where it was.
            bob.Send(new { type = "game_action", action = "advance_phase" });
            Assert.Equal("Not your turn.", (string)Await("game_error")["error"]);
            Assert.Equal(GamePhase.Upkeep, Gm.phase);
        }

        [Fact]
        public void OneQuits_TheOtherIsTold()
        {
            StartGame();
            Do("key Escape");
            Do("click Main Menu");
            // Leaving a running game through the Escape menu is enough for the server to tell bob.
            Await("opponent_disconnected");
        }

        [Fact]
        public void OpponentQuits_TheBoardSaysSo()
        {
            StartGame();
            // Bob's socket is closed without any message being sent, and the board must still show
            // that he left.
            bob.Ws.Dispose();
            Until(() => Screen().Contains("Opponent disconnected."));
        }
    }
}
