/*
 * Reads weights from a serial scale or a simulator and raises each reading through Leitura, and
 * separately turns serial barcode-reader text into code strings. Balanca.Iniciar stops any earlier
 * run and starts one background task; the serial loop polls or listens, feeds the accumulated text
 * to Interpretar and passes each result to Emitir. Both loops subtract the tare before Emitir,
 * which rounds, keeps a short history and decides stability. Tara and Zero change that tare, and
 * Tara reads the same history. Leitor keeps partial lines between DataReceived events.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace PriraVik;

/// <summary>
/// Ok false marks a failed or missing reading, sent with Kg 0. In readings raised by Emitir,
/// Estavel combines the scale's flag with the history check.
/// </summary>
public record Peso(double Kg, bool Estavel, bool Ok);

public class Balanca : IDisposable
{
    public string Descricao { get; private set; } = "sem balança";
    public double Simulado { get; set; }
    public event Action<Peso>? Leitura;

    private SerialPort? porta;
    private CancellationTokenSource? cts;
    private double tara;
    private readonly List<double> ultimas = new();

    public void Iniciar(Config c)
    {
        // Cancels the previous reading task's token and closes its port before a new task starts.
        Parar();
        cts = new CancellationTokenSource();
        var tk = cts.Token;
        if (c.Simulador)
        {
            Descricao = "Simulador";
            _ = Task.Run(async () =>
            {
                while (!tk.IsCancellationRequested)
                {
                    Emitir(Simulado - tara, true, true);
                    // ContinueWith absorbs the cancellation from Delay, so the loop ends through
                    // the token check instead of an exception.
                    await Task.Delay(300, tk).ContinueWith(_ => { });
                }
            }, tk);
            return;
        }
        if (string.IsNullOrEmpty(c.BalancaPorta)) { Descricao = "sem balança"; return; }
        Descricao = c.BalancaProtocolo + " " + c.BalancaPorta;
        _ = Task.Run(() => Loop(c, tk), tk);
    }

    private async Task Loop(Config c, CancellationToken tk)
    {
        while (!tk.IsCancellationRequested)
        {
            try
            {
                // A parity name that Enum.Parse rejects throws here and goes to the retry path
                // below, which tries again every 3 seconds.
                porta = new SerialPort(c.BalancaPorta, c.BalancaBaud, Enum.Parse<Parity>(c.BalancaParidade), 8, StopBits.One)
                { ReadTimeout = 800, WriteTimeout = 800 };
                porta.Open();
                var sb = new StringBuilder();
                while (!tk.IsCancellationRequested)
                {
                    if (c.BalancaProtocolo != "continuo")
                    {
                        // In polling mode, stale input is dropped and the 0x05 byte requests one
                        // reading. Continuous mode only waits for data.
                        porta.DiscardInBuffer();
                        porta.Write(new byte[] { 0x05 }, 0, 1);
                    }
                    await Task.Delay(c.BalancaProtocolo == "continuo" ? 120 : 250, tk);
                    string txt = porta.ReadExisting();
                    // An empty read in polling mode reports a failed reading. In continuous mode
                    // the loop just waits for more.
                    if (string.IsNullOrEmpty(txt)) { if (c.BalancaProtocolo != "continuo") Emitir(0, false, false); continue; }
                    sb.Append(txt);
                    // Caps the buffer: past 400 characters, only the last 200 are kept.
                    if (sb.Length > 400) sb.Remove(0, sb.Length - 200);
                    var p = Interpretar(sb.ToString(), c.BalancaProtocolo);
                    // After a match, continuous mode drops text up to the last line break and
                    // keeps the partial line for the next read. Polling mode clears the whole
                    // buffer.
                    if (p != null) { sb.Remove(0, c.BalancaProtocolo == "continuo" ? sb.ToString().LastIndexOfAny(['\r', '\n']) + 1 : sb.Length); Emitir(p.Kg - tara, p.Estavel, true); }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                Config.Log("balança: " + ex.Message);
                Emitir(0, false, false);
                try { porta?.Close(); } catch { }
                // Waits 3 s and reopens; a new SerialPort is created on each pass.
                await Task.Delay(3000, tk).ContinueWith(_ => { });
            }
        }
    }

    /// <summary>Interpreta o que chegou na serial conforme o protocolo.</summary>
    public static Peso? Interpretar(string s, string protocolo)
    {
        // When not continuous, the last 0x02 starts a frame that a later 0x03 must close; with no
        // 0x03 yet, null waits for more data. Example: content 001250 has no separator, so its
        // digits give 1250 / 1000 = 1.25 kg, while content 1,250 parses directly as 1.25.
        int ini = s.LastIndexOf((char)0x02);
        if (protocolo != "continuo" && ini >= 0)
        {
            int fim = s.IndexOf((char)0x03, ini);
            if (fim < 0) return null;
            var g = s.Substring(ini + 1, fim - ini - 1).Trim();
            if (g.Contains('I')) return new Peso(0, false, true);   // instável
            if (g.Contains('N') || g.Contains('S')) return new Peso(0, false, true);
            if (g.Contains(',') || g.Contains('.'))
            {
                if (!double.TryParse(g.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double kg)) return null;
                return new Peso(kg, true, true);
            }
            // Fewer than four digits are rejected.
            string dig = new string(g.Where(char.IsDigit).ToArray());
            if (dig.Length < 4) return null;
            return new Peso(int.Parse(dig) / 1000.0, true, true);
        }
        // modo contínuo
        foreach (var l in s.Split('\r', '\n').SkipLast(protocolo == "continuo" ? 1 : 0).Reverse())
        {
            var m = Regex.Match(l, @"(-?\d+[.,]\d{2,3})");
            if (m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var kg))
            {
                bool emGramas = l.Contains(" g") && !l.Contains("kg");
                return new Peso(emGramas ? kg / 1000.0 : kg, !l.Contains("US") && !l.Contains('?'), true);
            }
        }
        return null;
    }

    private void Emitir(double kg, bool estavelProtocolo, bool ok)
    {
        // Keeps the last four rounded values, failures included. Stability needs the scale's flag
        // plus at least three values spread under 0.0025 kg: 1.250, 1.251 and 1.252 spread 0.002
        // and count as stable, but 1.250 and 1.253 do not.
        kg = Math.Round(kg, 3);
        ultimas.Add(kg);
        if (ultimas.Count > 4) ultimas.RemoveAt(0);
        bool estavel = estavelProtocolo && ultimas.Count >= 3 && ultimas.Max() - ultimas.Min() < 0.0025;
        Leitura?.Invoke(new Peso(kg, estavel, ok));
    }

    /// <summary>
    /// The last emitted value already has the tare subtracted, so adding it makes the tare
    /// cumulative. Example: gross 0.5 with tare 0 sets the tare to 0.5, and a later gross 0.8 then
    /// shows 0.3.
    /// </summary>
    public void Tara()  { if (ultimas.Count > 0) tara += ultimas[^1]; }
    public void Zero()  { tara = 0; }

    public void Parar()
    {
        try { cts?.Cancel(); porta?.Close(); } catch { }
    }
    public void Dispose() => Parar();
}

/// <summary>Leitor de código de barras em modo "teclado" por serial.</summary>
public class Leitor : IDisposable
{
    private SerialPort? porta;
    private string resto = "";
    public event Action<string>? Codigo;

    public void Iniciar(string nome)
    {
        Parar();
        if (string.IsNullOrEmpty(nome)) return;
        try
        {
            porta = new SerialPort(nome, 9600) { NewLine = "\r" };
            porta.DataReceived += (_, _) =>
            {
                try
                {
                    // Text after the last line break stays in resto and is put in front of the
                    // next chunk, so a code split across events is joined. Pieces shorter than
                    // three characters after trimming are dropped.
                    var partes = (resto + porta!.ReadExisting()).Split('\r', '\n');
                    resto = partes[^1];
                    foreach (var l in partes[..^1])
                    {
                        var t = l.Trim();
                        if (t.Length >= 3) Codigo?.Invoke(t);
                    }
                }
                catch { }
            };
            porta.Open();
        }
        catch (Exception ex) { Config.Log("leitor: " + ex.Message); }
    }
    public void Parar() { try { porta?.Close(); } catch { } }
    public void Dispose() => Parar();
}
