// Stand-in for the Pusher service: on http://127.0.0.1:<port>/ (port = first argument) the websocket
// /app/<any key> (protocol 7), POST /apps/<id>/events and GET /apps/<id>/channels. Prints each
// (un)subscription as `subscribed <channel>` / `unsubscribed <channel>`. Ends on Ctrl-C / SIGTERM.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var channels = new Dictionary<string, HashSet<Conn>>();
int port = int.Parse(args[0]);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port}");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

string Event(string name, string channel, string data)
{
    var o = new JsonObject { ["event"] = name };
    if (channel != null) o["channel"] = channel;
    o["data"] = data;
    return o.ToJsonString(json);
}

// Strings stay as they are; anything else becomes its JSON text.
string Text(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) ? s : n?.ToJsonString(json);

async Task Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;
    var parts = req.Url!.AbsolutePath.Trim('/').Split('/');
    string reply = "{}";
    try
    {
        if (req.IsWebSocketRequest && parts[0] == "app")
        {
            await Socket((await ctx.AcceptWebSocketAsync(null)).WebSocket);
            return;
        }
        if (req.HttpMethod == "POST" && parts is ["apps", _, "events"])
        {
            var body = JsonNode.Parse(await new StreamReader(req.InputStream).ReadToEndAsync())!;
            var names = body["channels"] is JsonArray a ? a.Select(n => (string)n!).ToList() : [(string)body["channel"]!];
            foreach (var name in names)
            {
                var msg = Event((string)body["name"]!, name, Text(body["data"]) ?? "");
                Conn[] subscribers;
                lock (channels) subscribers = channels.TryGetValue(name, out var set) ? set.ToArray() : [];
                foreach (var c in subscribers) await c.Send(msg);
            }
        }
        else if (req.HttpMethod == "GET" && parts is ["apps", _, "channels"])
        {
            var list = new JsonObject();
            lock (channels) foreach (var kv in channels) if (kv.Value.Count > 0) list[kv.Key] = new JsonObject();
            reply = new JsonObject { ["channels"] = list }.ToJsonString(json);
        }
        else ctx.Response.StatusCode = 404;
    }
    catch (Exception e)
    {
        ctx.Response.StatusCode = 400;
        reply = new JsonObject { ["error"] = e.Message }.ToJsonString(json);
    }
    var bytes = Encoding.UTF8.GetBytes(reply);
    ctx.Response.ContentType = "application/json";
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}

async Task Socket(WebSocket ws)
{
    var conn = new Conn(ws);
    var mine = new HashSet<string>();
    var socketId = $"{Random.Shared.Next(1, 1000000)}.{Random.Shared.Next(1, 1000000)}";
    await conn.Send(Event("pusher:connection_established", null,
        new JsonObject { ["socket_id"] = socketId, ["activity_timeout"] = 120 }.ToJsonString()));
    try
    {
        var buffer = new byte[8192];
        while (true)
        {
            using var text = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                text.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            var m = JsonNode.Parse(text.ToArray())!;
            var data = m["data"] is JsonValue v && v.TryGetValue(out string s) ? JsonNode.Parse(s) : m["data"];
            var channel = (string)data?["channel"];
            switch ((string)m["event"])
            {
                case "pusher:ping":
                    await conn.Send(Event("pusher:pong", null, "{}"));
                    break;
                case "pusher:subscribe" when channel != null:
                    if (mine.Add(channel))
                    {
                        lock (channels)
                        {
                            if (!channels.TryGetValue(channel, out var set)) channels[channel] = set = [];
                            set.Add(conn);
                        }
                        Console.WriteLine($"subscribed {channel}");
                    }
                    await conn.Send(Event("pusher_internal:subscription_succeeded", channel, "{}"));
                    break;
                case "pusher:unsubscribe" when channel != null:
                    if (mine.Remove(channel)) Leave(channel, conn, "");
                    break;
            }
        }
    }
    catch (Exception) { }
    finally
    {
        foreach (var channel in mine) Leave(channel, conn, " (connection closed)");
        if (ws.State == WebSocketState.CloseReceived)
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (Exception) { }
        ws.Dispose();
    }
}

void Leave(string channel, Conn conn, string why)
{
    lock (channels)
        if (channels.TryGetValue(channel, out var set) && set.Remove(conn) && set.Count == 0) channels.Remove(channel);
    Console.WriteLine($"unsubscribed {channel}{why}");
}

class Conn(WebSocket ws)
{
    readonly SemaphoreSlim _send = new(1, 1);

    public async Task Send(string message)
    {
        await _send.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { }
        finally { _send.Release(); }
    }
}
