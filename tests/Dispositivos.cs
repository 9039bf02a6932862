/*
 * Exercises the device classes: frame parsing for both scale protocols, the scale and barcode
 * reader over a virtual serial link, the simulator's tare and zero, and the printer over TCP,
 * serial and a spooler folder. Pty runs socat to create two linked pseudo-terminals. The code
 * under test opens end A, while the test reads and writes end B directly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PriraVik;

sealed class Pty : IDisposable
{
    private readonly string pasta = Directory.CreateTempSubdirectory().FullName;
    private readonly Process socat;
    public string A => pasta + "/A";
    public SerialPort B { get; }

    public Pty()
    {
        // raw,echo=0 passes bytes through unchanged; socat creates the links asynchronously, so
        // the constructor polls every 50 ms until both exist.
        socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={pasta}/B");
        while (!File.Exists(A) || !File.Exists(pasta + "/B")) Thread.Sleep(50);
        // Reads on B throw after 5 s instead of blocking forever.
        B = new SerialPort(pasta + "/B", 9600) { ReadTimeout = 5000 };
        B.Open();
    }
    public void Dispose() { B.Close(); socat.Kill(); }
}

public class Dispositivos
{
    /// <summary>
    /// Traced cases: a Toledo body without a separator, such as 01500, is read as 1.5 kg; IIIII
    /// gives 0 kg, not stable; a short body or a missing ETX gives null. In continuo, ST marks
    /// stable and US does not, 1500.00 g becomes 1.5 kg, and a trailing incomplete line is ignored.
    /// </summary>
    [Theory]
    [InlineData("\u0002  1,234\u0003", "toledo", 1.234, true)]
    [InlineData("\u0002 01500\u0003", "toledo", 1.5, true)]
    [InlineData("\u0002IIIII\u0003", "toledo", 0.0, false)]
    [InlineData("\u0002 123\u0003", "toledo", null, false)]
    [InlineData("\u0002 01500", "toledo", null, false)]
    [InlineData("ST,GS,  2.500kg\r\n", "continuo", 2.5, true)]
    [InlineData("ST,GS, 1500.00 g\r\n", "continuo", 1.5, true)]
    [InlineData("US,GS,  2.500kg\r\n", "continuo", 2.5, false)]
    [InlineData("ST,GS,  2.500kg\r\nST,GS,  1.23", "continuo", 2.5, true)]
    public void Interpretar(string s, string protocolo, double? kg, bool estavel)
    {
        var p = Balanca.Interpretar(s, protocolo);
        Assert.Equal(kg, p?.Kg);
        // A null parse counts as not stable.
        Assert.Equal(estavel, p?.Estavel ?? false);
    }

    [Theory]
    [InlineData("continuo")]
    [InlineData("toledo")]
    public void BalancaSerial(string protocolo)
    {
        using var pty = new Pty();
        using var b = new Balanca();
        var pesos = new BlockingCollection<Peso>();
        b.Leitura += pesos.Add;
        // Plays the scale. In continuo it sends one full line, then a line split across two writes
        // 200 ms apart; in toledo it answers each ENQ byte (5) with a frame. Closing the port ends
        // the loop through the swallowed exception.
        new Thread(() =>
        {
            try
            {
                while (pty.B.IsOpen)
                    if (protocolo == "continuo") { pty.B.Write("ST,GS,  12.500kg\r\nST,GS,  1"); Thread.Sleep(200); pty.B.Write("2.500kg\r\n"); Thread.Sleep(200); }
                    else if (pty.B.ReadByte() == 5) pty.B.Write("\u0002 12500\u0003");
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        b.Iniciar(new Config { BalancaPorta = pty.A, BalancaProtocolo = protocolo });
        // Each reading maps to its stability when it is an OK 12.5 kg reading, and to null
        // otherwise. All frames carry the same weight, yet only the third may be reported stable.
        Assert.Equal([false, false, true], pesos.GetConsumingEnumerable(new CancellationTokenSource(10000).Token).Take(3).Select(p => p.Kg == 12.5 && p.Ok ? p.Estavel : (bool?)null));
    }

    [Fact]
    public void SimuladorTaraZero()
    {
        using var b = new Balanca();
        var pesos = new BlockingCollection<Peso>();
        b.Leitura += pesos.Add;
        b.Simulado = 2;
        b.Iniciar(new Config { Simulador = true });
        bool Chega(double kg) => pesos.GetConsumingEnumerable().Take(5).Any(p => p.Kg == kg);
        Assert.True(Chega(2));
        // With the tare taken at 2 kg, a raw 3 kg shows as 1 kg; Zero then makes 3 kg show again.
        b.Tara();
        b.Simulado = 3;
        Assert.True(Chega(1));
        b.Zero();
        Assert.True(Chega(3));
    }

    [Fact]
    public void LeitorDeCodigos()
    {
        using var pty = new Pty();
        using var l = new Leitor();
        var codigos = new BlockingCollection<string>();
        l.Codigo += codigos.Add;
        l.Iniciar(pty.A);
        // The short "12" line must not come out as the first code, and the code split by the 300
        // ms pause must arrive joined.
        pty.B.Write("12\r789123");
        Thread.Sleep(300);
        pty.B.Write("4567895\r");
        Assert.True(codigos.TryTake(out var c, 5000));
        Assert.Equal("7891234567895", c);
    }

    [Fact]
    public void ImpressoraRedeESerial()
    {
        var dados = Impressora.Teste("Caixa 1");
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        Impressora.Enviar(new Config { ImpressoraTipo = "rede", ImpressoraPorta = "127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port }, dados);
        var rede = new MemoryStream();
        // CopyTo reads until the connection closes, so Enviar has to close it after sending.
        tcp.AcceptTcpClient().GetStream().CopyTo(rede);
        Assert.Equal(dados, rede.ToArray());

        using var pty = new Pty();
        Impressora.Enviar(new Config { ImpressoraTipo = "serial", ImpressoraPorta = pty.A }, dados);
        var serial = new byte[dados.Length];
        // Read can return fewer bytes than asked, hence the loop.
        for (int i = 0; i < serial.Length;) i += pty.B.Read(serial, i, serial.Length - i);
        Assert.Equal(dados, serial);
    }

    [Fact]
    public void Spooler()
    {
        // The test expects each folder under WINSPOOL_DIR to be listed as a printer, and a job
        // sent to it to land there as exactly one file; the random name keeps runs apart.
        var pasta = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("WINSPOOL_DIR")!, Path.GetRandomFileName()));
        Assert.Contains(pasta.Name, Impressora.Lista());
        var dados = Impressora.Teste("Caixa 1");
        Impressora.Enviar(new Config { Impressora = pasta.Name }, dados);
        Assert.Equal(dados, File.ReadAllBytes(Assert.Single(pasta.GetFiles()).FullName));
    }

    [Theory]
    [InlineData(null, "Nenhuma impressora escolhida no agente.")]
    [InlineData("Ausente", "Impressora não encontrada: Ausente")]
    public void SpoolerSemImpressora(string? nome, string erro) =>
        Assert.Equal(erro, Assert.Throws<Exception>(() => Impressora.Enviar(new Config { Impressora = nome }, [1])).Message);
}
