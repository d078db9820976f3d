// Stand-in for the Torvonix MessageBus gateway and its load balancer, servers that can't be had here.
// One process serves several gateways (WebSocket) and one balancer (HTTP), on 127.0.0.1 only:
//   dotnet run --project stubs/Gateway -- --gateways 8181,8182 --balancer 8180
// It speaks the gateway protocol: routes each DataMessage to every connection with a matching
// pattern, answers GET .../api/gateways with the gateway that has the fewest connections, and on a line
// "failover PORT" typed on its standard input asks every connection of that gateway to fail over.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? "0";
var ports = Arg("--gateways").Split(',').Select(int.Parse).ToArray();
var balancer = int.Parse(Arg("--balancer"));
var clients = new List<Client>();
var gate = new SemaphoreSlim(1); // one change or delivery at a time: a failover loses nothing

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
foreach (var port in ports.Append(balancer).Where(p => p > 0))
    app.Urls.Add($"http://127.0.0.1:{port}");
app.UseWebSockets();

app.Run(async context =>
{
    int port = context.Connection.LocalPort;
    if (port == balancer)
    {
        if (!context.Request.Path.Value!.EndsWith("/api/gateways")) { context.Response.StatusCode = 404; return; }
        string leaving = context.Request.Query["failover"].ToString();
        if (leaving != "") leaving = Encoding.UTF8.GetString(Convert.FromBase64String(leaving));
        int chosen = 0;
        await Locked(() =>
        {
            chosen = ports.Where(p => Url(p) != leaving).OrderBy(p => clients.Count(c => c.Port == p)).FirstOrDefault();
            return Task.CompletedTask;
        });
        await context.Response.WriteAsJsonAsync(chosen == 0 ? new JsonObject() : new JsonObject
        {
            ["Id"] = Url(chosen), ["Host"] = "127.0.0.1", ["Port"] = chosen,
            ["MachineName"] = Environment.MachineName, ["InternalAddress"] = Url(chosen),
        });
        return;
    }
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }

    var session = JsonNode.Parse(Convert.FromBase64String(context.Request.Headers["session"].ToString()))!;
    var client = new Client(port, await context.WebSockets.AcceptWebSocketAsync(), session,
        $"{context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}");
    client.Subscriptions = Strings(session["Subscriptions"]?["Subscriptions"]);
    await Locked(async () =>
    {
        clients.Add(client);
        Log("open", client);
        if ((bool)session["IsFailover"]!)
            foreach (var old in clients.Where(c => c.Id == client.Id && c != client))
                await old.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "failover", default);
    });

    var buffer = new byte[1 << 16];
    var text = new MemoryStream();
    try
    {
        while (true)
        {
            var result = await client.Socket.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close) break;
            text.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var message = JsonNode.Parse(text.ToArray())!;
            text.SetLength(0);
            if ((int)message["Type"]! == 1) client.Subscriptions = Strings(message["Subscriptions"]);
            else await Locked(() => Route(client, message));
        }
        if (client.Socket.State == WebSocketState.CloseReceived)
            await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
    }
    catch (WebSocketException) { }
    catch (ObjectDisposedException) { }
    await Locked(() =>
    {
        clients.Remove(client);
        Log("close", client);
        return Task.CompletedTask;
    });
});

await app.StartAsync();
Console.WriteLine("ready");
while (Console.ReadLine() is string line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words is ["failover", var port])
        await Locked(async () =>
        {
            foreach (var client in clients.Where(c => c.Port == int.Parse(port)))
                await client.Send(new JsonObject { ["MatchedSubjects"] = null, ["Failover"] = true, ["Message"] = null });
        });
}
await app.WaitForShutdownAsync();

async Task Route(Client sender, JsonNode data)
{
    string subject = (string)data["Subject"]!;
    var message = new JsonObject
    {
        ["Id"] = (string?)data["Id"] ?? Guid.NewGuid().ToString(),
        ["Subject"] = subject,
        ["ReplySubject"] = (string?)data["ReplySubject"],
        ["RequestId"] = (string?)data["RequestId"],
        ["Data"] = (string?)data["Data"],
        ["User"] = (string?)sender.Session["UserName"],
        ["Application"] = (string?)sender.Session["Application"],
        ["Tenant"] = (string?)sender.Session["TenantName"],
        ["Endpoint"] = sender.Endpoint,
    }.ToJsonString();
    foreach (var client in clients)
    {
        var matched = client.Subscriptions.Where(pattern => Matches(pattern, subject)).ToArray();
        if (matched.Length > 0)
            await client.Send(new JsonObject
            {
                ["MatchedSubjects"] = new JsonArray(matched.Select(m => JsonValue.Create(m)).ToArray()),
                ["Failover"] = false,
                ["Message"] = message,
            });
    }
}

// "*" stands for one token, ">" for all the tokens that follow
static bool Matches(string pattern, string subject) =>
    Regex.IsMatch(subject, "^" + Regex.Escape(pattern).Replace(@"\*", @"[^.]+").Replace(">", ".+") + "$");

static string[] Strings(JsonNode? array) => array?.AsArray().Select(s => (string)s!).ToArray() ?? [];

static string Url(int port) => $"ws://127.0.0.1:{port}";

async Task Locked(Func<Task> work)
{
    await gate.WaitAsync();
    try { await work(); }
    finally { gate.Release(); }
}

static void Log(string what, Client c) => Console.WriteLine(
    $"{what} gateway={c.Port} transport={c.Id} user={c.Session["UserName"]} application={c.Session["Application"]} " +
    $"tenant={c.Session["TenantName"]} token={c.Session["SecurityToken"]} failover={c.Session["IsFailover"]}");

class Client(int port, WebSocket socket, JsonNode session, string endpoint)
{
    public int Port => port;
    public WebSocket Socket => socket;
    public JsonNode Session => session;
    public string Endpoint => endpoint;
    public string? Id => (string?)session["TransportId"];
    public string[] Subscriptions = [];

    public async Task Send(JsonObject envelope)
    {
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(envelope.ToJsonString()), WebSocketMessageType.Text, true, default); }
        catch (Exception) { } // a connection that is closing gets no more
    }
}
