/*
 * Runs the agent against an HttpListener acting as the server. The cases are a rejected pairing
 * code and removal of the terminal through WebSocket close code 4001. The last case is a full run
 * of the built agent as a child process that pairs, sends weights, prints a job to a TCP listener
 * and saves its terminal name on exit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Xunit;

namespace PriraVik;

public class Sistema
{
    /// <summary>
    /// Finds a free port by binding a TcpListener to port 0 and releasing it, then starts the
    /// HttpListener on that port.
    /// </summary>
    private static HttpListener Ouvir(out string url)
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        var h = new HttpListener();
        h.Prefixes.Add(url + "/");
        h.Start();
        return h;
    }

    [Fact]
    public async Task ParearComCodigoErrado()
    {
        using var http = Ouvir(out var url);
        // Not awaited yet, so the test can answer the request; the code is sent trimmed and
        // upper-cased, " abc " becoming "ABC".
        var par = Conexao.Parear(url, " abc ");
        var ctx = await http.GetContextAsync();
        Assert.Contains("\"codigo\":\"ABC\"", new StreamReader(ctx.Request.InputStream).ReadToEnd());
        ctx.Response.StatusCode = 400;
        ctx.Response.OutputStream.Write("{\"erro\":\"Código inválido.\"}"u8);
        ctx.Response.Close();
        // A 400 reply carrying erro makes Parear throw an Exception with that text.
        Assert.Equal("Código inválido.", (await Assert.ThrowsAsync<Exception>(() => par)).Message);
    }

    [Fact]
    public async Task TerminalRemovido()
    {
        using var http = Ouvir(out var url);
        var estados = new BlockingCollection<string>();
        var c = new Conexao();
        c.Estado += estados.Add;
        c.Iniciar(new Config { Servidor = url, Token = "t1" }, () => new { tipo = "hello" });
        var ctx = await http.GetContextAsync();
        Assert.Equal("Bearer t1", ctx.Request.Headers["Authorization"]);
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        await ws.CloseOutputAsync((WebSocketCloseStatus)4001, "", default);
        // Close code 4001 is reported as the terminal being removed, after the two connection
        // states.
        Assert.Equal(["Conectando...", "Conectado", "Terminal removido no sistema"], estados.GetConsumingEnumerable().Take(3));
        c.Parar();
    }

    [Fact]
    public async Task AgenteParePesaEImprime()
    {
        using var http = Ouvir(out var url);
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var pasta = Directory.CreateTempSubdirectory().FullName;
        var config = Directory.CreateDirectory(pasta + "/PriraVik").FullName + "/config.json";
        File.WriteAllText(config, JsonSerializer.Serialize(new Config { Simulador = true, ImpressoraTipo = "rede", ImpressoraPorta = "127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port }));
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "PriraVik.dll"), url, "abc123"]) { RedirectStandardInput = true };
        // With XDG_CONFIG_HOME set, .NET on Linux resolves ApplicationData to pasta, so the agent
        // reads the config written above.
        psi.Environment["XDG_CONFIG_HOME"] = pasta;
        using var agente = Process.Start(psi)!;
        var tempo = new CancellationTokenSource(30000).Token;

        var ctx = await http.GetContextAsync();
        // The pairing reply; its nome becomes the Terminal checked in the saved file at the end.
        ctx.Response.OutputStream.Write("{\"token\":\"t1\",\"nome\":\"Caixa 1\"}"u8);
        ctx.Response.Close();
        var ws = (await (await http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        // Reads one receive into a 4096-byte buffer, so each message must arrive whole in a single
        // receive.
        async Task<JsonElement> Receber()
        {
            var buf = new byte[4096];
            var r = await ws.ReceiveAsync(buf, tempo);
            return JsonDocument.Parse(buf.AsMemory(0, r.Count)).RootElement;
        }
        Assert.Equal("{\"tipo\":\"hello\",\"balanca\":\"Simulador\"}", (await Receber()).GetRawText());
        agente.StandardInput.WriteLine("1,25");
        // Skips readings until the typed "1,25" comes through as 1.25.
        while ((await Receber()).GetProperty("kg").GetDouble() != 1.25) { }

        // "AQID" is base64 for the bytes 1, 2, 3 expected at the listener.
        await ws.SendAsync("{\"tipo\":\"imprimir\",\"dados\":\"AQID\"}"u8.ToArray(), WebSocketMessageType.Text, true, tempo);
        var impresso = new MemoryStream();
        (await tcp.AcceptTcpClientAsync(tempo)).GetStream().CopyTo(impresso);
        Assert.Equal([1, 2, 3], impresso.ToArray());
        JsonElement m;
        // Weight messages may still arrive, so they are skipped until the impressao reply.
        while ((m = await Receber()).GetProperty("tipo").GetString() != "impressao") { }
        Assert.True(m.GetProperty("ok").GetBoolean());

        agente.StandardInput.WriteLine("sair");
        await agente.WaitForExitAsync(tempo);
        Assert.Equal("Caixa 1", JsonSerializer.Deserialize<Config>(File.ReadAllText(config))!.Terminal);
    }
}
