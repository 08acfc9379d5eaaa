// Stands in for the websocket-sharp client (namespace WebSocketSharp), which is not served with
// WebSocket.CustomHeaders. Only the members PushClient.cs calls, handed on to
// System.Net.WebSockets.ClientWebSocket. As PushClient expects: Connect blocks until the handshake
// is done and raises OnOpen (or OnError then OnClose when it fails); messages are raised one after
// another on a background receive thread; Close blocks until the socket is closed and raises
// OnClose before it returns; OnClose is raised once per socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string data) { Data = data; }
        public string Data { get; private set; }
    }

    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(string reason) { Reason = reason; }
        public string Reason { get; private set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; private set; }
    }

    public class WebSocket
    {
        private readonly Uri _uri;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly object _sendLock = new object();
        private Task _receiveLoop;
        private int _closeRaised;
        private volatile bool _closing;

        public WebSocket(string url)
        {
            _uri = new Uri(url);
        }

        /// <summary>Headers sent with the opening handshake (e.g. Authorization).</summary>
        public IEnumerable<KeyValuePair<string, string>> CustomHeaders { get; set; }

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;

        public void Connect()
        {
            try
            {
                if (CustomHeaders != null)
                {
                    foreach (var header in CustomHeaders)
                        _socket.Options.SetRequestHeader(header.Key, header.Value);
                }
                _socket.ConnectAsync(_uri, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                RaiseError(ex);
                RaiseClose(ex.Message);
                return;
            }

            Raise(() => OnOpen?.Invoke(this, EventArgs.Empty));
            _receiveLoop = Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// ClientWebSocket sends no ping on request; its keep-alive frames (Options.KeepAliveInterval)
        /// keep the connection alive, so this reports whether the connection is still open.
        /// </summary>
        public bool Ping()
        {
            return _socket.State == WebSocketState.Open;
        }

        public void Send(string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            lock (_sendLock)
            {
                _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public void Close()
        {
            if (_socket.State == WebSocketState.Connecting)
                _socket.Abort();
            if (_socket.State != WebSocketState.Open && _socket.State != WebSocketState.CloseReceived)
                return;

            _closing = true;
            try
            {
                lock (_sendLock)
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                        _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token).GetAwaiter().GetResult();
                }
                // The receive loop ends when the server answers the close.
                if (_receiveLoop != null && !_receiveLoop.Wait(TimeSpan.FromSeconds(5)))
                    _socket.Abort();
            }
            catch (Exception ex)
            {
                _socket.Abort();
                RaiseError(ex);
            }
            RaiseClose("");
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[8192];
            try
            {
                while (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseSent)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            if (_socket.State == WebSocketState.CloseReceived)
                            {
                                lock (_sendLock)
                                    _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                            }
                            RaiseClose(result.CloseStatusDescription ?? "");
                            return;
                        }

                        var data = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        Raise(() => OnMessage?.Invoke(this, new MessageEventArgs(data)));
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_closing)
                {
                    RaiseError(ex);
                    RaiseClose(ex.Message);
                }
            }
        }

        private void RaiseError(Exception ex)
        {
            Raise(() => OnError?.Invoke(this, new ErrorEventArgs(ex)));
        }

        private void RaiseClose(string reason)
        {
            if (Interlocked.Exchange(ref _closeRaised, 1) == 0)
                Raise(() => OnClose?.Invoke(this, new CloseEventArgs(reason)));
        }

        // An exception from a handler must not end the receive loop or escape Connect/Close.
        private static void Raise(Action raise)
        {
            try { raise(); }
            catch (Exception) { }
        }
    }
}
