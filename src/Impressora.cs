/*
 * Sends raw printer bytes by one of three routes chosen by ImpressoraTipo: a TCP socket, a serial
 * port, or the Windows spooler through winspool calls. Lista returns the installed printer names
 * that c.Impressora can be chosen from. Teste builds a short ESC/POS page with the terminal name
 * and the current time, ready to pass to Enviar.
 */
using System.Drawing.Printing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace PriraVik;

public static class Impressora
{
    // ----- Windows: spooler (USB e rede compartilhada) -----
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinter(string n, out nint h, nint d);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(nint h);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern int StartDocPrinter(nint h, int level, [In] DOCINFO di);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(nint h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(nint h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(nint h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(nint h, nint p, int n, out int w);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DOCINFO { public string? pDocName; public string? pOutputFile; public string pDataType = "RAW"; }

    public static List<string> Lista()
    {
        var l = new List<string>();
        foreach (string s in PrinterSettings.InstalledPrinters) l.Add(s);
        return l;
    }

    public static void Enviar(Config c, byte[] dados)
    {
        if (c.ImpressoraTipo == "rede")
        {
            // host:9100
            var p = c.ImpressoraPorta.Split(':');
            using var cli = new TcpClient();
            cli.Connect(p[0], p.Length > 1 ? int.Parse(p[1]) : 9100);
            cli.GetStream().Write(dados);
        }
        else if (c.ImpressoraTipo == "serial")
        {
            using var sp = new SerialPort(c.ImpressoraPorta, 9600);
            sp.Open();
            sp.Write(dados, 0, dados.Length);
            // The pause gives the written bytes time to leave before the using block closes the
            // port.
            Thread.Sleep(300);
        }
        else
        {
            if (string.IsNullOrEmpty(c.Impressora)) throw new Exception("Nenhuma impressora escolhida no agente.");
            if (!OpenPrinter(c.Impressora, out nint h, nint.Zero)) throw new Exception("Impressora não encontrada: " + c.Impressora);
            // WritePrinter takes an unmanaged pointer, so the bytes are copied into CoTaskMem
            // memory. The finally block frees that memory and closes the printer handle even when
            // a step throws.
            nint ptr = Marshal.AllocCoTaskMem(dados.Length);
            try
            {
                Marshal.Copy(dados, 0, ptr, dados.Length);
                // Only a failed StartDocPrinter throws here, with a generic message.
                if (StartDocPrinter(h, 1, new DOCINFO { pDocName = "Dotty" }) == 0) throw new Exception("Falha ao iniciar impressão.");
                StartPagePrinter(h);
                WritePrinter(h, ptr, dados.Length, out _);
                EndPagePrinter(h);
                EndDocPrinter(h);
            }
            finally { Marshal.FreeCoTaskMem(ptr); ClosePrinter(h); }
        }
    }

    /// <summary>Sequências ESC/POS mínimas para o teste.</summary>
    public static byte[] Teste(string terminal)
    {
        var b = new List<byte>();
        b.AddRange(new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1D, 0x21, 0x11 });
        b.AddRange(Encoding.ASCII.GetBytes("PriraVik\n"));
        b.AddRange(new byte[] { 0x1D, 0x21, 0x00 });
        b.AddRange(Encoding.ASCII.GetBytes($"Teste de impressao\n{terminal}\n{DateTime.Now:dd/MM/yyyy HH:mm}\n\n"));
        b.AddRange(new byte[] { 0x1B, 0x64, 4, 0x1D, 0x56, 0x42, 0 });
        return b.ToArray();
    }
}
