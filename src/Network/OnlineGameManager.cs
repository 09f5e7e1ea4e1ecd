/*
 * Runs one online match over a WebSocket, sending the player's actions and receiving the game
 * state from the server. Connect opens the game socket for a given id, Update pumps incoming
 * messages and sends a ping every 25 seconds, and HandleMessage dispatches each message by its
 * type. Each game_state message replaces CurrentState. From the second one on, StateDiffer
 * compares the previous and new states from MyPlayerNum's side, and the resulting events are
 * queued for animation before OnStateUpdated fires. The Server* classes are the shapes the state
 * JSON is mapped onto.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace MelraVex.Network
{
    public class OnlineGameManager : MonoBehaviour
    {
        public int GameId { get; private set; }
        /// <summary>
        /// Set by the caller and passed to StateDiffer for every state after the first.
        /// </summary>
        public int MyPlayerNum { get; set; }
        public bool IsConnected => _ws?.IsConnected ?? false;

        private WebSocketClient _ws;
        private ServerGameState _currentState;
        private ServerGameState _previousState;
        private float _pingTimer;

        public event Action OnStateUpdated;
        public event Action<string> OnGameError;
        public event Action OnOpponentDisconnected;
        public event Action OnOpponentReconnected;

        public ServerGameState CurrentState => _currentState;

        /// <summary>
        /// GameId is set before Disconnect and stays set even if the connection attempt fails. Only
        /// OnMessage is subscribed, so a lost connection shows up only through the sentinel message
        /// in HandleMessage.
        /// </summary>
        public async void Connect(int gameId)
        {
            GameId = gameId;
            Disconnect();
            _ws = new WebSocketClient();
            _ws.OnMessage += HandleMessage;

            var url = NetworkConfig.WsUrl + string.Format(NetworkConfig.GameWsEndpoint, gameId);
            await _ws.Connect(url);
        }

        private void Update()
        {
            _ws?.ProcessMessages();

            if (_ws?.IsConnected ?? false)
            {
                _pingTimer += Time.deltaTime;
                if (_pingTimer >= 25f)
                {
                    _pingTimer = 0;
                    _ws.Send("{\"type\":\"ping\"}");
                }
            }
        }

        /// <summary>
        /// Entries of data become top-level fields next to type and action, and a key named type or
        /// action replaces that field. For example SendAction("a", {"lane": 1}) sends
        /// {"type":"game_action","action":"a","lane":1}.
        /// </summary>
        public void SendAction(string action, Dictionary<string, object> data = null)
        {
            var msg = new JObject
            {
                ["type"] = "game_action",
                ["action"] = action
            };

            if (data != null)
            {
                foreach (var kvp in data)
                    msg[kvp.Key] = JToken.FromObject(kvp.Value);
            }

            _ws?.Send(msg.ToString());
        }

        private void HandleMessage(string json)
        {
            // A closed socket is reported as an opponent disconnect, the same event the server's
            // opponent_disconnected message raises.
            if (json == "__ws_disconnected__")
            {
                OnOpponentDisconnected?.Invoke();
                return;
            }

            try
            {
                var msg = JObject.Parse(json);
                var type = msg["type"]?.ToString();

                switch (type)
                {
                    case "game_state":
                        var stateJson = msg["state"];
                        // A game_state message without a state field changes nothing and raises no
                        // event.
                        if (stateJson != null)
                        {
                            // On the first state _previousState becomes null, so no diff runs and
                            // only OnStateUpdated fires; each later state is diffed against the
                            // one it replaces.
                            _previousState = _currentState;
                            _currentState = stateJson.ToObject<ServerGameState>();

                            // Apply state diffs through animation manager
                            if (_previousState != null)
                            {
                                var events = StateDiffer.Diff(_previousState, _currentState, MyPlayerNum);
                                // The AnimationManager is the one the board creates. If it is
                                // absent, the diff events are dropped, but the state is still
                                // replaced.
                                var am = Animation.AnimationManager.Instance;
                                if (am != null)
                                {
                                    foreach (var evt in events)
                                        am.EnqueueEvent(evt);
                                }
                            }

                            OnStateUpdated?.Invoke();
                        }
                        break;

                    case "game_error":
                        var error = msg["error"]?.ToString() ?? "Unbekannter Fehler.";
                        OnGameError?.Invoke(error);
                        break;

                    case "opponent_disconnected":
                        OnOpponentDisconnected?.Invoke();
                        break;

                    case "opponent_reconnected":
                        OnOpponentReconnected?.Invoke();
                        break;

                    // Pong replies to the ping sent in Update need no handling, and unknown types
                    // also fall through with no effect.
                    case "pong":
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Game message parse error: {e.Message}");
            }
        }

        public async void Disconnect()
        {
            // The field is cleared before the await, so a second call finds nothing left to do.
            var ws = _ws;
            _ws = null;
            if (ws != null)
            {
                await ws.Disconnect();
                ws.Dispose();
            }
        }

        private void OnDestroy()
        {
            Disconnect();
        }
    }

    /// <summary>
    /// Represents the game state received from the server.
    /// </summary>
    public class ServerGameState
    {
        /// <summary>
        /// Field names match the JSON keys, since ToObject maps by member name.
        /// </summary>
        public string phase;
        public int current_player;
        public int turn_number;
        /// <summary>
        /// Null when the JSON value is null or absent.
        /// </summary>
        public int? winner;
        public Dictionary<string, ServerPlayerState> players;
        public List<ServerAttackerInfo> pending_attackers;
        /// <summary>
        /// The element type is object, so elements stay Json.NET tokens rather than typed objects.
        /// </summary>
        public List<object> pending_blockers;
        public bool combat_resolved;
        public List<string> log;
        public int game_id;
        public bool is_test_mode;
        public string status;
    }

    public class ServerPlayerState
    {
        public List<ServerCardData> hand;
        public List<ServerCardData> deck;
        public int deck_count;
        public List<ServerCardData> graveyard;
        public List<ServerResourceSlot> resources;
        /// <summary>
        /// One inner list per lane, each holding the armies in that lane.
        /// </summary>
        public List<List<ServerArmyInstance>> lanes;
        public List<ServerKeepState> keeps;
        public Dictionary<string, int> mana_pool;
        public bool has_played_resource;
        public int destroyed_keeps;
        public bool resource_token;
    }

    public class ServerCardData
    {
        /// <summary>
        /// Nullable, so a missing or null JSON value deserializes as null rather than 0.
        /// </summary>
        public int? id;
        public string name;
        public string card_type;
        public string description;
        public string primary_color;
        public string secondary_color;
        public Dictionary<string, int> mana_cost;
        public int? attack;
        public int? defense;
        public int? keep_health;
        public string color_hex;
        public List<string> keywords;
        public string art_filename;
        public bool hidden;
        public bool resurrect_used;
    }

    /// <summary>
    /// Inherits every card field, so one JSON object fills both the card data and the battlefield
    /// values.
    /// </summary>
    public class ServerArmyInstance : ServerCardData
    {
        public int current_defense;
        public int damage_counters;
        public bool is_exhausted;
        public int lane;
        public int effective_attack;
        public int effective_defense;
    }

    public class ServerResourceSlot
    {
        public ServerCardData card;
        public string color;
        public bool tapped;
    }

    public class ServerKeepState
    {
        public string name;
        public int max_health;
        public int current_health;
        public int damage_counters;
        public bool is_revealed;
        public bool is_activated;
        public bool has_used_ability;
        public ServerCardData card;
        public int lane;
    }

    public class ServerAttackerInfo
    {
        public int player;
        public int lane;
        public int army_index;
        public string army_name;
        public int attack;
        public string target_type;
        public int? target_index;
        /// <summary>
        /// Declared as object, so a JSON object or array here stays a Json.NET token.
        /// </summary>
        public object blocked_by;
    }
}
