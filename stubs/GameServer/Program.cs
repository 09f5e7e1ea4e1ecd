// Stand-in for the game's server (not the real one): accounts, the lobby and online games, as
// src/Network asks for them, all kept in memory. Each game is played by the game's own
// GameManager, run offline through the Unity stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using MelraVex;

var app = WebApplication.Create(args);
app.UseWebSockets();
var server = new Server();
app.MapPost("/accounts/api/login/", async (HttpRequest req) => server.Login(await ReadJson(req)));
app.MapPost("/accounts/api/register/", async (HttpRequest req) => server.Register(await ReadJson(req)));
app.Map("/ws/lobby/", (HttpContext ctx) => server.Serve(ctx, null));
app.Map("/ws/game/{id:int}/", (HttpContext ctx, int id) => server.Serve(ctx, id));
app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:8000");

static async Task<JObject> ReadJson(HttpRequest req) => JObject.Parse(await new StreamReader(req.Body).ReadToEndAsync());

class Account
{
    public int id;
    public string username, password, displayName;
}

/// <summary>
/// One WebSocket. Messages go out in order through the outbox, so they can be queued while the
/// server's lock is held.
/// </summary>
class Conn
{
    public Account user;
    public readonly Channel<string> outbox = Channel.CreateUnbounded<string>();

    public void Send(object msg) => outbox.Writer.TryWrite(JsonConvert.SerializeObject(msg));
}

class Challenge
{
    public int id;
    public Account from, to;
}

class Game
{
    public int id;
    public GameManager gm;
    // players[0] is player 1, the challenger.
    public Account[] players;
    public Conn[] conns = new Conn[2];
    public bool[] joined = new bool[2];
}

class Server
{
    // The Unity stand-in's world is static and single-threaded, so every game call, and all the
    // rest of the server's state with it, goes through this one lock.
    private readonly object gate = new object();
    private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
    private readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
    private readonly List<Conn> lobby = new List<Conn>();
    private readonly Dictionary<int, Challenge> challenges = new Dictionary<int, Challenge>();
    private readonly Dictionary<int, Game> games = new Dictionary<int, Game>();
    private int nextId = 1;

    // Actions that pay a cost. The client taps resources only on its own copy, so the acting
    // player's resources are tapped here before the action runs.
    private static readonly string[] PayingActions =
        { "play_army", "play_tactic", "play_reaction", "activate_keep", "recuperate", "resurrect", "convert_mana" };

    // ---- Accounts ----

    public IResult Register(JObject body)
    {
        string username = body["username"]?.ToString().Trim(), password = body["password"]?.ToString();
        string displayName = body["display_name"]?.ToString().Trim();
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return Error("Enter username and password.");
        if (password != body["password2"]?.ToString())
            return Error("Passwords do not match.");
        lock (gate)
        {
            if (accounts.ContainsKey(username))
                return Error("Username already taken.");
            var account = new Account { id = nextId++, username = username, password = password,
                displayName = string.IsNullOrEmpty(displayName) ? username : displayName };
            accounts[username] = account;
            return Session(account);
        }
    }

    public IResult Login(JObject body)
    {
        string username = body["username"]?.ToString().Trim(), password = body["password"]?.ToString();
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return Error("Enter username and password.");
        lock (gate)
        {
            if (!accounts.TryGetValue(username, out var account))
                return Error("Unknown user.", 401);
            if (account.password != password)
                return Error("Wrong password.", 401);
            return Session(account);
        }
    }

    private IResult Session(Account a)
    {
        var token = Guid.NewGuid().ToString("N");
        tokens[token] = a;
        return Json(new { token, user_id = a.id, display_name = a.displayName, username = a.username });
    }

    private static IResult Json(object o, int status = 200) =>
        Results.Text(JsonConvert.SerializeObject(o), "application/json", statusCode: status);

    private static IResult Error(string error, int status = 400) => Json(new { error }, status);

    // ---- WebSockets ----

    /// <summary>
    /// The lobby socket when gameId is null, else the socket of that game; only a player of the
    /// game may open it.
    /// </summary>
    public async Task Serve(HttpContext ctx, int? gameId)
    {
        Account user;
        Game game = null;
        lock (gate)
        {
            tokens.TryGetValue(ctx.Request.Query["token"].ToString(), out user);
            if (gameId != null) games.TryGetValue(gameId.Value, out game);
        }
        if (!ctx.WebSockets.IsWebSocketRequest || user == null || (gameId != null && (game == null || Seat(game, user) < 0)))
        {
            ctx.Response.StatusCode = 403;
            return;
        }

        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var conn = new Conn { user = user };
        var pump = Pump(ws, conn);
        lock (gate) { if (game == null) JoinLobby(conn); else JoinGame(game, conn); }
        try
        {
            string text;
            while ((text = await Receive(ws)) != null)
            {
                var msg = JObject.Parse(text);
                lock (gate) { if (game == null) OnLobbyMessage(conn, msg); else OnGameMessage(game, conn, msg); }
            }
        }
        catch (WebSocketException) { }
        finally
        {
            lock (gate) { if (game == null) LeaveLobby(conn); else LeaveGame(game, conn); }
            conn.outbox.Writer.TryComplete();
        }
        await pump;
        try { if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
        catch (WebSocketException) { }
    }

    private static async Task<string> Receive(WebSocket ws)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    private static async Task Pump(WebSocket ws, Conn conn)
    {
        try
        {
            await foreach (var text in conn.outbox.Reader.ReadAllAsync())
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
    }

    // ---- Lobby ----

    private static object User(Account a) => new { id = a.id, display_name = a.displayName, username = a.username };

    private void SendTo(Account user, object msg)
    {
        foreach (var c in lobby.Where(c => c.user == user)) c.Send(msg);
    }

    private void JoinLobby(Conn conn)
    {
        // The list includes the user itself; LobbyManager leaves it out.
        bool wasOnline = lobby.Any(c => c.user == conn.user);
        lobby.Add(conn);
        conn.Send(new { type = "online_users", users = lobby.Select(c => c.user).Distinct().Select(User) });
        if (!wasOnline)
            foreach (var c in lobby.Where(c => c.user != conn.user)) c.Send(new { type = "user_joined", user = User(conn.user) });
        foreach (var ch in challenges.Values.Where(ch => ch.to == conn.user))
            conn.Send(new { type = "pending_challenge", challenge_id = ch.id, challenger = User(ch.from) });
    }

    private void LeaveLobby(Conn conn)
    {
        lobby.Remove(conn);
        if (!lobby.Any(c => c.user == conn.user))
            foreach (var c in lobby) c.Send(new { type = "user_left", user_id = conn.user.id });
    }

    private void OnLobbyMessage(Conn conn, JObject msg)
    {
        switch (msg["type"]?.ToString())
        {
            case "ping":
                conn.Send(new { type = "pong" });
                break;

            case "challenge_send":
                int targetId = msg["target_user_id"]?.ToObject<int>() ?? 0;
                var target = lobby.Select(c => c.user).FirstOrDefault(u => u.id == targetId);
                if (target == null)
                {
                    conn.Send(new { type = "challenge_error", error = "Player is not online." });
                    break;
                }
                var challenge = new Challenge { id = nextId++, from = conn.user, to = target };
                challenges[challenge.id] = challenge;
                conn.Send(new { type = "challenge_sent", challenge_id = challenge.id, target = User(target) });
                SendTo(target, new { type = "challenge_received", challenge_id = challenge.id, challenger = User(conn.user) });
                break;

            case "challenge_respond":
                int challengeId = msg["challenge_id"]?.ToObject<int>() ?? 0;
                if (!challenges.TryGetValue(challengeId, out var open) || open.to != conn.user)
                {
                    conn.Send(new { type = "challenge_error", error = "Challenge not found." });
                    break;
                }
                challenges.Remove(challengeId);
                if (!(msg["accept"]?.ToObject<bool>() ?? false))
                {
                    SendTo(open.from, new { type = "challenge_declined", challenge_id = open.id, challenged = User(conn.user) });
                    break;
                }
                if (!lobby.Any(c => c.user == open.from))
                {
                    conn.Send(new { type = "challenge_error", error = $"{open.from.displayName} is no longer online." });
                    break;
                }
                var game = NewGame(open.from, open.to);
                SendTo(open.from, new { type = "game_starting", game_id = game.id });
                SendTo(open.to, new { type = "game_starting", game_id = game.id });
                break;
        }
    }

    // ---- Games ----

    private Game NewGame(Account p1, Account p2)
    {
        // The object stays inactive, so GameManager's Awake never runs: each game holds its own
        // manager, and the singleton is left alone. InitializeGame deals the default decks as an
        // offline game does.
        var go = new GameObject("GameManager");
        go.SetActive(false);
        var game = new Game { id = nextId++, gm = go.AddComponent<GameManager>(), players = new[] { p1, p2 } };
        game.gm.InitializeGame();
        games[game.id] = game;
        return game;
    }

    private static int Seat(Game game, Account user) => Array.IndexOf(game.players, user);

    private void JoinGame(Game game, Conn conn)
    {
        int seat = Seat(game, conn.user);
        // A newer connection of the same player replaces the older one.
        game.conns[seat] = conn;
        conn.Send(StateMessage(game, seat));
        if (game.joined[seat]) game.conns[1 - seat]?.Send(new { type = "opponent_reconnected" });
        game.joined[seat] = true;
    }

    private void LeaveGame(Game game, Conn conn)
    {
        int seat = Seat(game, conn.user);
        if (game.conns[seat] != conn) return;
        game.conns[seat] = null;
        game.conns[1 - seat]?.Send(new { type = "opponent_disconnected" });
    }

    private void OnGameMessage(Game game, Conn conn, JObject msg)
    {
        string type = msg["type"]?.ToString();
        if (type == "ping") conn.Send(new { type = "pong" });
        if (type != "game_action") return;

        var gm = game.gm;
        int player = Seat(game, conn.user) + 1;
        string action = msg["action"]?.ToString();
        // Reactions may be played at any time; in the Block phase the defender blocks and moves on.
        string error = null;
        if (player != gm.currentPlayer && action != "play_reaction"
            && !(gm.phase == GamePhase.Block && (action == "declare_blocker" || action == "advance_phase")))
            error = "Not your turn.";
        else
        {
            if (PayingActions.Contains(action)) gm.GetPlayer(player).TapAllResources();
            error = Act(gm, player, action, msg);
        }

        if (error != null)
        {
            conn.Send(new { type = "game_error", error });
            return;
        }
        for (int s = 0; s < 2; s++) game.conns[s]?.Send(StateMessage(game, s));
    }

    /// <summary>
    /// The GameManager call the board makes offline for each action, with the same arguments.
    /// </summary>
    private static string Act(GameManager gm, int p, string action, JObject m)
    {
        int I(string key) => m[key]?.ToObject<int>() ?? -1;
        CardColor C(string key) => Enum.Parse<CardColor>(m[key].ToString(), true);
        switch (action)
        {
            case "advance_phase": return gm.AdvancePhase();
            case "play_resource": return gm.PlayResource(p, I("hand_index"));
            case "play_army": return gm.PlayArmy(p, I("hand_index"), I("lane"));
            case "play_tactic": return gm.PlayTactic(p, I("hand_index"), I("target_lane"), I("target_index"));
            case "play_reaction": return gm.PlayReaction(p, I("hand_index"), I("target_lane"), I("target_index"));
            case "declare_attacker":
                return m["target_type"]?.ToString() == "army"
                    ? gm.DeclareArmyAttacker(p, I("lane"), I("army_index"), I("target_index"))
                    : gm.DeclareAttacker(p, I("lane"), I("army_index"));
            case "declare_blocker": return gm.DeclareBlocker(p, I("lane"), I("blocker_index"), I("attacker_index"));
            case "activate_keep": return gm.ActivateKeep(p, I("lane"));
            case "use_keep_ability": return gm.UseKeepAbility(p, I("lane"));
            case "recuperate": return gm.Recuperate(p, I("resource_index"), I("lane"));
            case "resurrect": return gm.Resurrect(p, I("graveyard_index"), I("lane"));
            case "jump": return gm.JumpArmy(p, I("lane"), I("army_index"), I("target_lane"));
            case "convert_mana":
                return gm.ConvertMana(p, C("from_color"), C("to_color"), m["from_color2"] != null ? C("from_color2") : (CardColor?)null);
            case "use_resource_token": return gm.UseResourceToken(p, C("color"));
            default: return "Unknown action.";
        }
    }

    // ---- State, in the form StateConverter reads ----

    private static string Lower(object value) => value.ToString().ToLower();

    private static object StateMessage(Game game, int seat)
    {
        var gm = game.gm;
        return new
        {
            type = "game_state",
            state = new
            {
                phase = Lower(gm.phase),
                current_player = gm.currentPlayer,
                turn_number = gm.turnNumber,
                winner = gm.winner,
                players = new Dictionary<string, object> { { "1", PlayerJson(gm.player1, seat == 0) }, { "2", PlayerJson(gm.player2, seat == 1) } },
                pending_attackers = gm.pendingAttackers.Select(a => new
                {
                    player = gm.currentPlayer, a.lane, army_index = a.armyIndex, army_name = a.armyName,
                    attack = a.army?.BaseAttack ?? 0, target_type = a.targetIsArmy ? "army" : "keep",
                    target_index = a.targetIsArmy ? a.targetArmyIndex : a.lane, blocked_by = a.blockedBy
                }),
                pending_blockers = new object[0],
                combat_resolved = gm.combatResolved,
                log = gm.log,
                game_id = game.id,
                is_test_mode = false,
                status = gm.winner.HasValue ? "finished" : "active"
            }
        };
    }

    /// <summary>
    /// The other player's hand goes out as hidden cards, and their keeps without card or name
    /// until revealed.
    /// </summary>
    private static object PlayerJson(PlayerState p, bool own) => new
    {
        hand = p.hand.Select(c => own ? CardJson(c) : new JObject { ["hidden"] = true }),
        deck_count = p.DeckCount,
        graveyard = p.graveyard.Select(e => { var o = CardJson(e.card); o["resurrect_used"] = e.resurrectUsed; return o; }),
        resources = p.resources.Select(r => new { card = CardJson(r.card), color = Lower(r.color), r.tapped }),
        lanes = p.lanes.Select(lane => lane.Select(ArmyJson)),
        keeps = p.keeps.Select(k => new
        {
            name = own || k.isRevealed ? k.name : null, max_health = k.maxHealth, current_health = k.currentHealth,
            damage_counters = k.damageCounters, is_revealed = k.isRevealed, is_activated = k.isActivated,
            has_used_ability = k.hasUsedAbility, card = own || k.isRevealed ? CardJson(k.card) : null, lane = k.lane
        }),
        mana_pool = p.manaPool.ToDictionary(kv => Lower(kv.Key), kv => kv.Value),
        has_played_resource = p.hasPlayedResource,
        destroyed_keeps = p.destroyedKeeps,
        resource_token = p.resourceToken
    };

    private static JObject CardJson(CardData c)
    {
        if (c == null) return null;
        var cost = new JObject { ["colorless"] = c.colorlessCost };
        foreach (var kv in c.manaCost) cost[Lower(kv.Key)] = kv.Value;
        return new JObject
        {
            ["id"] = c.id, ["name"] = c.name, ["card_type"] = Lower(c.cardType), ["description"] = c.description,
            ["primary_color"] = Lower(c.primaryColor),
            ["secondary_color"] = c.secondaryColor.HasValue ? Lower(c.secondaryColor.Value) : null,
            ["mana_cost"] = cost, ["attack"] = c.attack, ["defense"] = c.defense, ["keep_health"] = c.keepHealth,
            ["keywords"] = JArray.FromObject(c.keywords), ["art_filename"] = c.artFilename
        };
    }

    /// <summary>
    /// Counters and this turn's modifiers are sent already added in, since the client builds its
    /// army from these values alone.
    /// </summary>
    private static JObject ArmyJson(CardInstance a)
    {
        var o = CardJson(a.data);
        o["current_defense"] = a.BaseDefense;
        o["damage_counters"] = a.damageCounters;
        o["is_exhausted"] = a.isExhausted;
        o["lane"] = a.lane;
        o["effective_attack"] = a.BaseAttack;
        o["effective_defense"] = a.BaseDefense;
        o["resurrect_used"] = a.resurrectUsed;
        return o;
    }
}
