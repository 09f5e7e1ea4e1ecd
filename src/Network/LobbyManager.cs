/*
 * Keeps a live lobby over a WebSocket, tracking which other users are online and relaying
 * challenge traffic to the UI through events. Connect replaces any previous client and opens the
 * lobby socket. Update then pumps the client's ProcessMessages each frame and sends a ping every
 * 25 seconds while connected. HandleMessage parses each JSON message by its type field, updates
 * OnlineUsers for presence messages and raises the matching event for challenge and game messages.
 * SendChallenge and RespondToChallenge write JSON commands to the same socket, and Disconnect
 * shuts it down.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace MelraVex.Network
{
    /// <summary>
    /// One lobby entry as built by HandleMessage; its id is compared against NetworkConfig.UserId
    /// to keep the local user out of the list.
    /// </summary>
    [Serializable]
    public class OnlineUser
    {
        public int id;
        public string displayName;
        public string username;
    }

    public class LobbyManager : MonoBehaviour
    {
        private WebSocketClient _ws;
        private float _pingTimer;

        public event Action OnUsersChanged;
        public event Action<int, string> OnChallengeReceived; // challenge_id, challenger_name
        public event Action<int, string> OnChallengeSent; // challenge_id, target_name
        public event Action<string> OnChallengeDeclined; // declined_by_name
        public event Action<int> OnGameStarting; // game_id
        public event Action<string> OnError;
        public event Action OnConnectedEvent;
        public event Action OnDisconnectedEvent;

        public bool IsConnected => _ws?.IsConnected ?? false;

        /// <summary>
        /// Calling Disconnect first takes the previous client out of the field and shuts it down
        /// before a new one is created. The new client's connected and disconnected notifications
        /// are forwarded to this class's own events.
        /// </summary>
        public async void Connect()
        {
            Disconnect();
            _ws = new WebSocketClient();
            _ws.OnMessage += HandleMessage;
            _ws.OnDisconnected += () => OnDisconnectedEvent?.Invoke();
            _ws.OnConnected += () => OnConnectedEvent?.Invoke();

            var url = NetworkConfig.WsUrl + NetworkConfig.LobbyWsEndpoint;
            await _ws.Connect(url);
        }

        private void Update()
        {
            _ws?.ProcessMessages();

            // Send keep-alive ping every 25 seconds
            if (_ws?.IsConnected ?? false)
            {
                _pingTimer += Time.deltaTime;
                // The timer only advances while connected and is reset to zero rather than reduced
                // by 25, so the last frame's overshoot is dropped; at 60 frames per second a ping
                // goes out about every 1500 frames.
                if (_pingTimer >= 25f)
                {
                    _pingTimer = 0;
                    _ws.Send("{\"type\":\"ping\"}");
                }
            }
        }

        /// <summary>
        /// Does nothing before Connect or after Disconnect, because the send is null-conditional.
        /// </summary>
        public void SendChallenge(int targetUserId)
        {
            var msg = new JObject
            {
                ["type"] = "challenge_send",
                ["target_user_id"] = targetUserId
            };
            _ws?.Send(msg.ToString());
        }

        public void RespondToChallenge(int challengeId, bool accept)
        {
            var msg = new JObject
            {
                ["type"] = "challenge_respond",
                ["challenge_id"] = challengeId,
                ["accept"] = accept
            };
            _ws?.Send(msg.ToString());
        }

        private void HandleMessage(string json)
        {
            // This sentinel string is checked before parsing because it is not JSON and would
            // otherwise end in the parse-error warning.
            if (json == "__ws_disconnected__")
            {
                OnDisconnectedEvent?.Invoke();
                return;
            }

            try
            {
                var msg = JObject.Parse(json);
                var type = msg["type"]?.ToString();

                switch (type)
                {
                    case "online_users":
                        // online_users is a full snapshot, so the list is rebuilt from scratch.
                        // The local user is skipped, and a missing display_name falls back to the
                        // username.
                        OnlineUsers.Clear();
                        foreach (var u in msg["users"])
                        {
                            var user = new OnlineUser
                            {
                                id = u["id"]?.ToObject<int>() ?? 0,
                                displayName = u["display_name"]?.ToString() ?? u["username"]?.ToString(),
                                username = u["username"]?.ToString()
                            };
                            if (user.id != NetworkConfig.UserId)
                                OnlineUsers.Add(user);
                        }
                        OnUsersChanged?.Invoke();
                        break;

                    case "user_joined":
                        var joinedUser = msg["user"];
                        var joinedId = joinedUser?["id"]?.ToObject<int>() ?? 0;
                        // Adds only a user who is neither the local user nor already listed, and
                        // raises OnUsersChanged only when something was added, so a repeated join
                        // message changes nothing.
                        if (joinedId != NetworkConfig.UserId && OnlineUsers.TrueForAll(u => u.id != joinedId))
                        {
                            OnlineUsers.Add(new OnlineUser
                            {
                                id = joinedId,
                                displayName = joinedUser?["display_name"]?.ToString(),
                                username = joinedUser?["username"]?.ToString()
                            });
                            OnUsersChanged?.Invoke();
                        }
                        break;

                    case "user_left":
                        var leftId = msg["user_id"]?.ToObject<int>() ?? 0;
                        // Removes every entry with that id; OnUsersChanged is raised even when no
                        // entry matched.
                        OnlineUsers.RemoveAll(u => u.id == leftId);
                        OnUsersChanged?.Invoke();
                        break;

                    case "challenge_received":
                        var challengeId = msg["challenge_id"]?.ToObject<int>() ?? 0;
                        var challengerName = msg["challenger"]?["display_name"]?.ToString() ?? "Unbekannt";
                        OnChallengeReceived?.Invoke(challengeId, challengerName);
                        break;

                    case "challenge_sent":
                        var sentId = msg["challenge_id"]?.ToObject<int>() ?? 0;
                        var targetName = msg["target"]?["display_name"]?.ToString() ?? "Unbekannt";
                        OnChallengeSent?.Invoke(sentId, targetName);
                        break;

                    case "challenge_declined":
                        var declinedBy = msg["challenged"]?["display_name"]?.ToString() ?? "Unbekannt";
                        OnChallengeDeclined?.Invoke(declinedBy);
                        break;

                    case "game_starting":
                        var gameId = msg["game_id"]?.ToObject<int>() ?? 0;
                        OnGameStarting?.Invoke(gameId);
                        break;

                    case "challenge_error":
                        OnError?.Invoke(msg["error"]?.ToString() ?? "Unbekannter Fehler");
                        break;

                    // A pending challenge is reported through the same event as a fresh one, so
                    // listeners handle both alike.
                    case "pending_challenge":
                        var pendingId = msg["challenge_id"]?.ToObject<int>() ?? 0;
                        var pendingName = msg["challenger"]?["display_name"]?.ToString() ?? "Unbekannt";
                        OnChallengeReceived?.Invoke(pendingId, pendingName);
                        break;
                }
            }
            catch (Exception e)
            {
                // A malformed message or one with an unexpected shape is logged and skipped, and
                // the socket stays open.
                Debug.LogWarning($"Lobby message parse error: {e.Message}");
            }
        }

        public async void Disconnect()
        {
            // The field is cleared before the await, so a second call finds nothing left to do.
            var ws = _ws;
            _ws = null;
            if (ws != null)
            {
                // The await works on the local copy, so a client set in _ws by a Connect during
                // this await is not the one disposed here.
                await ws.Disconnect();
                ws.Dispose();
            }
        }

        private void OnDestroy()
        {
            Disconnect();
        }

        /// <summary>
        /// HandleMessage changes this same list instance in place, so listeners see the current
        /// contents when OnUsersChanged fires.
        /// </summary>
        public List<OnlineUser> OnlineUsers { get; } = new List<OnlineUser>();
    }
}
