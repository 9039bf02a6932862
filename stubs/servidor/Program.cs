// Stand-in for the PriraVik system (pairing and the agent's WebSocket); no part of the agent.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.Create(args);
app.UseWebSockets();
var tokens = new ConcurrentDictionary<string, string>();
var agentes = new ConcurrentDictionary<WebSocket, string>();
string NovoCodigo()
{
    var c = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 6);
    Console.WriteLine("Código de pareamento: " + c);
    return c;
}
var codigo = NovoCodigo();

app.MapPost("/agent/pair", (Pedido p) =>
{
    if (p.Codigo != codigo) return Results.BadRequest(new { erro = "Código inválido." });
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = p.Nome;
    codigo = NovoCodigo();
    return Results.Ok(new { token, nome = p.Nome });
});

app.Map("/ws/agent", async (HttpContext ctx) =>
{
    var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var token = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (!tokens.TryGetValue(token, out var nome)) { await ws.CloseOutputAsync((WebSocketCloseStatus)4001, "Terminal removido", default); return; }
    agentes[ws] = nome;
    var buf = new byte[1 << 16];
    try
    {
        for (var r = await ws.ReceiveAsync(buf, default); r.MessageType != WebSocketMessageType.Close; r = await ws.ReceiveAsync(buf, default))
            Console.WriteLine(nome + ": " + Encoding.UTF8.GetString(buf, 0, r.Count));
    }
    catch (WebSocketException) { }
    agentes.TryRemove(ws, out _);
});

_ = Task.Run(async () =>
{
    for (var l = Console.ReadLine(); l != null; l = Console.ReadLine())
        foreach (var ws in agentes.Keys) await ws.SendAsync(Encoding.UTF8.GetBytes(l), WebSocketMessageType.Text, true, default);
});
app.Run();

record Pedido(string Codigo, string Nome);
