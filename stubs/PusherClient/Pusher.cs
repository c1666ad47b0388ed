// Stand-in for the Pusher websocket client package (PusherClient), which no registry here serves:
// a small client of the Pusher websocket protocol 7 with only the members DataManagement calls.
// Host: the environment variable PUSHER_HOST (ws://), else the cluster's own (wss://ws-<cluster>.pusher.com).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PusherClient
{
    /// <summary>
    /// Only Cluster exists here; the library's options also take settings such as Host, Encrypted,
    /// Authorizer and ClientTimeout.
    /// </summary>
    public class PusherOptions
    {
        public string Cluster { get; set; }
    }

    public class PusherEvent
    {
        public PusherEvent(string data) { Data = data; }

        public string Data { get; }
    }

    public class Channel
    {
        readonly Pusher _pusher;
        readonly List<KeyValuePair<string, Action<PusherEvent>>> _listeners = new List<KeyValuePair<string, Action<PusherEvent>>>();
        internal bool Wanted;                          // subscribe again after a reconnect
        internal TaskCompletionSource<bool> Pending;   // completed by subscription_succeeded

        internal Channel(Pusher pusher, string name) { _pusher = pusher; Name = name; }

        public string Name { get; }
        public bool IsSubscribed { get; internal set; }

        public void Bind(string eventName, Action<PusherEvent> listener)
        {
            lock (_listeners) _listeners.Add(new KeyValuePair<string, Action<PusherEvent>>(eventName, listener));
        }

        public Task UnsubscribeAsync() => Task.Run(() => _pusher.Unsubscribe(this));

        internal void Emit(string eventName, PusherEvent e)
        {
            Action<PusherEvent>[] listeners;
            lock (_listeners) listeners = _listeners.Where(l => l.Key == eventName).Select(l => l.Value).ToArray();
            foreach (var listener in listeners)
            {
                try { listener(e); }
                catch (Exception ex) { _pusher.RaiseError(new PusherException("A listener of " + eventName + " failed: " + ex.Message, ErrorCodes.EventEmitterActionError, ex)); }
            }
        }
    }

    // The public methods run on the thread pool, so the awaits inside need no ConfigureAwait.
    public class Pusher
    {
        readonly string _key;
        readonly PusherOptions _options;
        readonly List<Channel> _channels = new List<Channel>();
        readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1), _sendLock = new SemaphoreSlim(1, 1);
        ClientWebSocket _ws;
        Task _loop;
        volatile bool _disconnecting;

        public Pusher(string applicationKey, PusherOptions options = null)
        {
            _key = applicationKey;
            _options = options ?? new PusherOptions();
        }

        public event EventHandler<PusherException> Error;

        // The client's own list: channels stay in it until the caller clears it.
        public List<Channel> GetAllChannels() => _channels;

        // Connects unless connected; throws PusherException when the host cannot be reached.
        public Task ConnectAsync() => Task.Run(async () =>
        {
            await _connectLock.WaitAsync();
            try
            {
                if (IsOpen) return;
                _disconnecting = false;
                await Open();
            }
            finally { _connectLock.Release(); }
        });

        // Returns once the server confirms (at once when not connected: it subscribes on connecting).
        public Task<Channel> SubscribeAsync(string channelName) => Task.Run(async () =>
        {
            Channel channel;
            lock (_channels)
            {
                channel = _channels.FirstOrDefault(c => c.Name == channelName);
                if (channel == null) _channels.Add(channel = new Channel(this, channelName));
            }
            channel.Wanted = true;
            if (channel.IsSubscribed || !IsOpen) return channel;
            var pending = channel.Pending?.Task;   // a subscribe already sent on connecting
            // No authorization is done for any channel name in this stub; the library needs an
            // Authorizer for private and presence channels.
            Task confirmed = pending != null && !pending.IsCompleted ? pending : await SendSubscribe(channel);
            // The wait is fixed at 30 seconds here; the library takes it from
            // PusherOptions.ClientTimeout.
            if (await Task.WhenAny(confirmed, Task.Delay(30000)) != confirmed)
                throw new OperationTimeoutException("No subscription_succeeded for " + channelName);
            return channel;
        });

        public Task UnsubscribeAllAsync() => Task.Run(async () =>
        {
            Channel[] channels;
            lock (_channels) channels = _channels.Where(c => c.Wanted).ToArray();
            foreach (var channel in channels) await Unsubscribe(channel);
        });

        // Closes the connection; no reconnecting after this until ConnectAsync.
        public Task DisconnectAsync() => Task.Run(async () =>
        {
            _disconnecting = true;
            var ws = _ws;
            if (ws == null) return;
            if (ws.State == WebSocketState.Open)
            {
                await _sendLock.WaitAsync();
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (Exception) { }
                finally { _sendLock.Release(); }
            }
            await Task.WhenAny(_loop, Task.Delay(5000));
            ws.Abort();
            lock (_channels) foreach (var c in _channels) c.IsSubscribed = false;
        });

        internal async Task Unsubscribe(Channel channel)
        {
            channel.Wanted = channel.IsSubscribed = false;
            channel.Pending = null;
            if (IsOpen) await Send(Message("pusher:unsubscribe", channel.Name));
        }

        internal void RaiseError(PusherException error) => Error?.Invoke(this, error);

        bool IsOpen => _ws != null && _ws.State == WebSocketState.Open;

        async Task Open()
        {
            string host = Environment.GetEnvironmentVariable("PUSHER_HOST");
            string root = string.IsNullOrEmpty(host) ? "wss://ws-" + (_options.Cluster ?? "mt1") + ".pusher.com" : "ws://" + host;
            var uri = new Uri(root + "/app/" + Uri.EscapeDataString(_key) + "?protocol=7&client=stand-in&version=1.0");
            var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(uri, CancellationToken.None);
                var first = await Receive(ws);
                if (first?.Event != "pusher:connection_established")
                    throw new PusherException("Expected pusher:connection_established, got " + (first?.Event ?? "nothing"), ErrorCodes.ConnectionFailed);
            }
            catch (Exception e)
            {
                ws.Dispose();
                throw e as PusherException ?? new PusherException("Could not connect to " + uri.AbsoluteUri + ": " + e.Message, ErrorCodes.ConnectionFailed, e);
            }
            _ws = ws;
            _loop = Task.Run(() => ReceiveLoop(ws));
            Channel[] channels;
            lock (_channels) channels = _channels.Where(c => c.Wanted).ToArray();
            foreach (var channel in channels) await SendSubscribe(channel);
        }

        async Task<Task> SendSubscribe(Channel channel)
        {
            var pending = channel.Pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await Send(Message("pusher:subscribe", channel.Name));
            return pending.Task;
        }

        async Task ReceiveLoop(ClientWebSocket ws)
        {
            try
            {
                for (var m = await Receive(ws); m != null; m = await Receive(ws)) Handle(m);
            }
            catch (Exception) { }
            lock (_channels) foreach (var c in _channels) c.IsSubscribed = false;
            // The connection dropped: connect again (and resubscribe) until it works or DisconnectAsync is called.
            while (!_disconnecting && _ws == ws)
            {
                await Task.Delay(1000);
                await _connectLock.WaitAsync();
                try
                {
                    if (_disconnecting || _ws != ws) return;
                    await Open();
                    return;
                }
                catch (Exception) { }
                finally { _connectLock.Release(); }
            }
        }

        void Handle(Received m)
        {
            if (m.Event == "pusher:ping")
            {
                Send(new Dictionary<string, object> { ["event"] = "pusher:pong", ["data"] = "{}" }).ContinueWith(t => t.Exception);
            }
            else if (m.Event == "pusher:error")
            {
                using var doc = JsonDocument.Parse(m.Data);   // {"message":"...","code":4xxx}
                var root = doc.RootElement;
                RaiseError(new PusherException(root.TryGetProperty("message", out var msg) ? msg.GetString() : m.Data,
                    (ErrorCodes)(root.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number ? code.GetInt32() : 0)));
            }
            else
            {
                Channel channel;
                lock (_channels) channel = _channels.FirstOrDefault(c => c.Name == m.Channel);
                if (channel == null) return;
                if (m.Event != "pusher_internal:subscription_succeeded") channel.Emit(m.Event, new PusherEvent(m.Data));
                else
                {
                    channel.IsSubscribed = true;
                    channel.Pending?.TrySetResult(true);
                }
            }
        }

        static Dictionary<string, object> Message(string eventName, string channelName) =>
            new Dictionary<string, object> { ["event"] = eventName, ["data"] = new Dictionary<string, string> { ["channel"] = channelName } };

        async Task Send(Dictionary<string, object> message)
        {
            var ws = _ws;
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
            await _sendLock.WaitAsync();
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
        }

        class Received { public string Event, Channel, Data; }

        // One whole message, or null when the server closes.
        static async Task<Received> Receive(ClientWebSocket ws)
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                text.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            using var doc = JsonDocument.Parse(text.ToArray());
            var root = doc.RootElement;
            string Get(string name) => !root.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null ? null
                : v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            return new Received { Event = Get("event"), Channel = Get("channel"), Data = Get("data") };
        }
    }
}
