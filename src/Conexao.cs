/*
 * Keeps a WebSocket link to the configured server open, reconnecting with growing delays, and
 * exchanges JSON messages over it. Parear exchanges a pairing code for the token that Iniciar
 * later sends as a Bearer header. Each successful connect first sends the object built by hello;
 * after that, each complete incoming message is parsed and raised through Mensagem, while Estado
 * reports status text. Sends from Enviar go one at a time through a semaphore and are skipped
 * while the socket is not open.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace PriraVik;

public class Conexao
{
    private ClientWebSocket? ws;
    private CancellationTokenSource? cts;
    private readonly SemaphoreSlim envio = new(1, 1);

    public event Action<string>? Estado;
    public event Action<JsonElement>? Mensagem;

    public bool Online => ws?.State == WebSocketState.Open;

    /// <summary>Troca o código de 6 dígitos por um token permanente.</summary>
    public static async Task<(string token, string nome)> Parear(string servidor, string codigo)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The code is trimmed, upper-cased and sent with this machine's name. A failing status
        // throws with the server's erro text when it is present.
        var r = await http.PostAsJsonAsync(servidor.TrimEnd('/') + "/agent/pair",
            new { codigo = codigo.Trim().ToUpper(), nome = Environment.MachineName });
        var j = await r.Content.ReadFromJsonAsync<JsonElement>();
        if (!r.IsSuccessStatusCode)
            throw new Exception(j.TryGetProperty("erro", out var e) ? e.GetString() : "Falha no pareamento.");
        return (j.GetProperty("token").GetString()!, j.GetProperty("nome").GetString()!);
    }

    public void Iniciar(Config c, Func<object> hello)
    {
        Parar();
        cts = new CancellationTokenSource();
        var tk = cts.Token;
        _ = Task.Run(async () =>
        {
            int tentativa = 0;
            while (!tk.IsCancellationRequested)
            {
                try
                {
                    ws = new ClientWebSocket();
                    ws.Options.SetRequestHeader("Authorization", "Bearer " + c.Token);
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    // http and https base addresses become ws and wss.
                    var url = c.Servidor.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://") + "/ws/agent";
                    Estado?.Invoke("Conectando...");
                    await ws.ConnectAsync(new Uri(url), tk);
                    tentativa = 0;
                    Estado?.Invoke("Conectado");
                    // hello is invoked on every connection, so the greeting reflects the state at
                    // that moment.
                    await Enviar(hello());
                    var buf = new byte[512 * 1024];
                    while (ws.State == WebSocketState.Open && !tk.IsCancellationRequested)
                    {
                        // Frames are joined in one stream until EndOfMessage; the 512 KiB buffer
                        // only limits each single read.
                        var ms = new MemoryStream();
                        WebSocketReceiveResult r;
                        do
                        {
                            r = await ws.ReceiveAsync(buf, tk);
                            if (r.MessageType == WebSocketMessageType.Close) break;
                            ms.Write(buf, 0, r.Count);
                        } while (!r.EndOfMessage);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        // Clone lets the element outlive the parsed document. A message that fails
                        // to parse is logged and the loop goes on.
                        try { Mensagem?.Invoke(JsonDocument.Parse(ms.ToArray()).RootElement.Clone()); }
                        catch (Exception ex) { Config.Log("msg: " + ex.Message); }
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { Config.Log("conexão: " + ex.Message); }
                // Close status 4001 shows the removed-terminal message; any other ending shows the
                // retry message.
                Estado?.Invoke(ws?.CloseStatus == (WebSocketCloseStatus)4001
                    ? "Terminal removido no sistema" : "Desconectado. Tentando de novo...");
                // The delay doubles from 1 s: 1, 2, 4 and 8 s, then 16 s capped to 15 s. tentativa
                // goes back to 0 after a successful connect.
                await Task.Delay(Math.Min(15000, 1000 * (1 << Math.Min(tentativa++, 4))), tk).ContinueWith(_ => { });
            }
        }, tk);
    }

    public async Task Enviar(object msg)
    {
        if (!Online) return;
        // ClientWebSocket allows only one send at a time, so the semaphore serializes callers.
        // Send errors are ignored.
        await envio.WaitAsync();
        try { await ws!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
        finally { envio.Release(); }
    }

    public void Parar()
    {
        try { cts?.Cancel(); ws?.Abort(); } catch { }
    }
}
