/*
 * Holds the agent's settings and saves them as indented JSON in config.json, inside a PriraVik
 * folder under the user's application-data directory. Carregar reads that file, or writes the
 * defaults when it is missing. Log appends timestamped lines to agente.log in the same folder and
 * also prints them to the console.
 */
using System.Text.Json;

namespace PriraVik;

public class Config
{
    public string Servidor { get; set; } = "";
    public string Token { get; set; } = "";
    public string Terminal { get; set; } = "";
    public bool Simulador { get; set; }
    public string BalancaPorta { get; set; } = "";
    public string BalancaProtocolo { get; set; } = "toledo";
    public int BalancaBaud { get; set; } = 9600;
    public string BalancaParidade { get; set; } = "None";
    public string LeitorPorta { get; set; } = "";
    public string ImpressoraTipo { get; set; } = "usb";
    public string ImpressoraPorta { get; set; } = "";
    public string? Impressora { get; set; }

    /// <summary>
    /// On Linux, .NET resolves ApplicationData from XDG_CONFIG_HOME when it is set (otherwise
    /// ~/.config), and the Sistema test uses this to redirect the folder.
    /// </summary>
    private static readonly string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PriraVik");
    private static readonly string arquivo = Path.Combine(pasta, "config.json");
    /// <summary>
    /// Serialises log appends between threads of this process.
    /// </summary>
    private static readonly object trava = new();

    public static Config Carregar()
    {
        // A file holding JSON null gives defaults without being rewritten, and properties missing
        // from the file keep their initializer values.
        if (File.Exists(arquivo)) return JsonSerializer.Deserialize<Config>(File.ReadAllText(arquivo)) ?? new();
        var c = new Config();
        c.Salvar();
        return c;
    }

    public void Salvar()
    {
        Directory.CreateDirectory(pasta);
        File.WriteAllText(arquivo, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void Log(string msg)
    {
        var l = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}";
        lock (trava) { Directory.CreateDirectory(pasta); File.AppendAllText(Path.Combine(pasta, "agente.log"), l + Environment.NewLine); }
        Console.WriteLine(l);
    }
}
