/*
 * Starts the agent: it can first pair using a server address and code given on the command line.
 * It then forwards scale readings and scanned codes to the server as JSON messages, and prints the
 * raw data in "imprimir" messages, answering with the outcome. It reads console commands until
 * "sair" or end of input, then stops all three devices.
 */
using System.Globalization;
using PriraVik;

var config = Config.Carregar();
if (args.Length >= 2)
{
    // If pairing throws, the program exits with code 1 before Servidor is set or anything is
    // saved, so the stored config is left as it was.
    try { (config.Token, config.Terminal) = await Conexao.Parear(args[0], args[1]); }
    catch (Exception ex) { Console.WriteLine(ex.Message); return 1; }
    config.Servidor = args[0];
    config.Salvar();
    Console.WriteLine("Pareado: " + config.Terminal);
}
// With no token from this or an earlier pairing, the agent does not start.
if (string.IsNullOrEmpty(config.Token)) { Console.WriteLine("Para parear: PriraVik <servidor> <código>"); return 1; }

var balanca = new Balanca();
var leitor = new Leitor();
var conexao = new Conexao();
conexao.Estado += Console.WriteLine;
balanca.Leitura += p => _ = conexao.Enviar(new { tipo = "peso", kg = p.Kg, estavel = p.Estavel, ok = p.Ok });
leitor.Codigo += c => _ = conexao.Enviar(new { tipo = "codigo", codigo = c });
conexao.Mensagem += m =>
{
    if (m.GetProperty("tipo").GetString() != "imprimir") return;
    try
    {
        // dados is base64 of the raw bytes sent to the printer; for example "AQID" decodes to 1,
        // 2, 3.
        Impressora.Enviar(config, Convert.FromBase64String(m.GetProperty("dados").GetString()!));
        _ = conexao.Enviar(new { tipo = "impressao", ok = true });
    }
    catch (Exception ex)
    {
        Config.Log("impressão: " + ex.Message);
        _ = conexao.Enviar(new { tipo = "impressao", ok = false, erro = ex.Message });
    }
};
balanca.Iniciar(config);
leitor.Iniciar(config.LeitorPorta);
conexao.Iniciar(config, () => new { tipo = "hello", balanca = balanca.Descricao });

string? linha;
while ((linha = Console.ReadLine()?.Trim()) != null && linha != "sair")
{
    try
    {
        // Commas become dots, so "1,25" parses as 1.25 under the invariant culture; any number
        // sets the simulated weight.
        if (double.TryParse(linha.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var kg)) balanca.Simulado = kg;
        else if (linha == "tara") balanca.Tara();
        else if (linha == "zero") balanca.Zero();
        else if (linha == "teste") Impressora.Enviar(config, Impressora.Teste(config.Terminal));
        else if (linha == "impressoras") Impressora.Lista().ForEach(Console.WriteLine);
        else Console.WriteLine("Comandos: <peso>, tara, zero, teste, impressoras, sair");
    }
    catch (Exception ex) { Console.WriteLine(ex.Message); }
}
balanca.Parar();
leitor.Parar();
conexao.Parar();
return 0;
