/*
 * Wraps a client WebSocket so that asynchronous network receives never call game code directly.
 * Connect opens the socket with an auth token added to the URL and starts a background receive
 * loop. The loop puts each completed text message on a concurrent queue. ProcessMessages empties
 * that queue on the caller's thread and raises OnMessage per message. When the loop ends, a marker
 * string is queued so handlers learn of the disconnect the same way.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace MelraVex.Network
{
    public class WebSocketClient : IDisposable
    {
        private ClientWebSocket _ws;
        private CancellationTokenSource _cts;
        /// <summary>
        /// The receive loop writes here and ProcessMessages reads here, possibly on different
        /// threads.
        /// </summary>
        private readonly ConcurrentQueue<string> _incoming = new ConcurrentQueue<string>();
        private bool _disposed;
        private string _url;

        public event Action<string> OnMessage;
        public event Action OnDisconnected;
        public event Action OnConnected;

        public bool IsConnected => _ws?.State == WebSocketState.Open;

        public async Task Connect(string url)
        {
            _url = url;
            _cts = new CancellationTokenSource();
            _ws = new ClientWebSocket();
            // Append auth token as query param
            string sep = url.Contains("?") ? "&" : "?";
            // Example: a URL without '?' gets "?token=" added, while one that already has a query
            // gets "&token=".
            string authUrl = url + sep + "token=" + NetworkConfig.AuthToken;
            try
            {
                await _ws.ConnectAsync(new Uri(authUrl), _cts.Token);
                OnConnected?.Invoke();
                // Not awaited, so Connect returns once the handshake completes while receiving
                // goes on in the background.
                _ = ReceiveLoop();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"WebSocket connect failed: {ex.Message}");
                // A failed connect is reported through OnDisconnected rather than thrown.
                OnDisconnected?.Invoke();
            }
        }

        public async Task Send(string message)
        {
            // Sending on a closed or never-connected socket does nothing, and send errors are
            // logged rather than thrown.
            if (_ws == null || _ws.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(message);
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"WebSocket send error: {ex.Message}");
            }
        }

        public void ProcessMessages()
        {
            while (_incoming.TryDequeue(out var msg))
            {
                OnMessage?.Invoke(msg);
            }
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[8192];
            var sb = new StringBuilder();
            // The decoder keeps state between fragments, so a multi-byte character split across
            // two frames still decodes correctly; chars is sized for a full buffer in the worst
            // case.
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            try
            {
                while (_ws.State == WebSocketState.Open && !_cts.Token.IsCancellationRequested)
                {
                    var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;

                    int charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    sb.Append(chars, 0, charCount);
                    // Only a completed message is queued; fragments build up in sb until
                    // EndOfMessage.
                    if (result.EndOfMessage)
                    {
                        _incoming.Enqueue(sb.ToString());
                        sb.Clear();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException ex)
            {
                Debug.LogWarning($"WebSocket receive error: {ex.Message}");
            }
            // Queued after a close, a cancellation or a WebSocket receive error, so
            // ProcessMessages delivers the disconnect through OnMessage.
            _incoming.Enqueue("__ws_disconnected__");
        }

        public async Task Disconnect()
        {
            if (_ws?.State == WebSocketState.Open)
            {
                // Uses CancellationToken.None so this client's own token cannot cut the close
                // handshake short; that token is cancelled only afterwards.
                try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None); }
                catch { }
            }
            _cts?.Cancel();
        }

        public void Dispose()
        {
            // Guarded so that repeated Dispose calls do nothing.
            if (_disposed) return;
            _disposed = true;
            _cts?.Cancel();
            _cts?.Dispose();
            _ws?.Dispose();
        }
    }
}
