/*
 * Runs each print scenario through Program.Imprime the way the HTTP server does, using a fresh
 * temporary folder as the application path. Each test writes config/config.xml there to choose
 * model and port, and prints JSON samples from the dados folder beside the test binaries. It then
 * checks the bytes that arrived, either in a port file or in a file named after a printer inside
 * the folder given by PONTE_IMPRESSORAS. Test parallelization is off because that environment
 * variable is shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ponte_A3.Tests
{
    // Cada teste é uma impressão pela Program.Imprime, como a ponte a faz, lida no arquivo que a impressora recebeu.
    public class ImpressoraTests : IDisposable
    {
        /// <summary>
        /// GS V 0 is the full-cut command; every successful job is expected to end with it.
        /// </summary>
        private const string Corte = "\x1dV\0";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "ponte_a3_" + Guid.NewGuid());
        private readonly string porta;
        private readonly string impressoras;

        public ImpressoraTests()
        {
            porta = Path.Combine(pasta, "porta");
            impressoras = Path.Combine(pasta, "impressoras");
            Directory.CreateDirectory(impressoras);
            // This is a process-wide setting, rewritten by each constructor.
            Environment.SetEnvironmentVariable("PONTE_IMPRESSORAS", impressoras);
        }

        public void Dispose()
        {
            Directory.Delete(pasta, true);
        }

        private void Configura(string modelo, string porta)
        {
            Directory.CreateDirectory(Path.Combine(pasta, "config"));
            // Written under the folder passed to Program.Imprime as the application path; each
            // call replaces the previous file.
            File.WriteAllText(Path.Combine(pasta, "config", "config.xml"),
                "<configuracao><impressora><porta>" + porta + "</porta><modelo>" + modelo + "</modelo></impressora></configuracao>");
        }

        private static string Dados(string nome)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados", nome + ".json"));
        }

        private string Imprime(string caminho, string corpo, int status)
        {
            // Asserts the status code and hands back the reply text for further checks.
            Assert.Equal(status, Program.Imprime(pasta, caminho, corpo, out string resposta));
            return resposta;
        }

        private string ImprimeBematech(string caminho, string corpo)
        {
            // Emptying the port first means the returned text holds only this job, even when a
            // test prints twice.
            File.WriteAllText(porta, "");
            Configura("7", porta);
            Assert.Equal("OK", Imprime(caminho, corpo, 200));
            return File.ReadAllText(porta);
        }

        private string ImprimeNaImpressora(string nome, string caminho, string corpo)
        {
            string arquivo = Path.Combine(impressoras, nome);
            // The empty file named after the printer makes that printer available; without it the
            // job fails, as ElginIndisponivelNaoImprime shows.
            File.WriteAllText(arquivo, "");
            Configura(nome, "");
            Assert.Equal("OK", Imprime(caminho, corpo, 200));
            return File.ReadAllText(arquivo);
        }

        private static string Linha(string rotulo, string valor)
        {
            // Right-aligns the value in a 48-column line. "VALOR TOTAL" with "R$ 40,50" (8 chars)
            // pads the label to 40, giving 48 characters plus CRLF. A value longer than 48
            // characters makes PadRight throw.
            return rotulo.PadRight(48 - valor.Length) + valor + "\r\n";
        }

        [Fact]
        public void NFCeNaBematech()
        {
            string impresso = ImprimeBematech("/nfce", Dados("nfce"));

            Assert.Contains("TORREZO MATERIAIS LTDA\r\nCNPJ: 12.345.678/0001-95", impresso);
            Assert.Contains("CEP: 01001-000", impresso);
            Assert.Contains("1   7891000100103       CIMENTO CP II 50KG", impresso);
            Assert.Contains("2   7891000200200       ARGAMASSA AC1 20KG", impresso);
            Assert.Contains(Linha("VALOR TOTAL", "R$ 40,50"), impresso);
            Assert.Contains(Linha("Dinheiro", "R$ 20,00") + Linha("Cartão de Crédito", "R$ 20,50"), impresso);
            Assert.Contains("   35261212345678000195650010000001231000001234\r\n", impresso);
            // The QR store command carries length bytes 0x66 and 0: the URL is 99 bytes, plus 3
            // for '1', 'P' and '0'.
            Assert.Contains("\x1d(k\x66\01P0https://www.nfce.fazenda.sp.gov.br/qrcode?p=35261212345678000195650010000001231000001234|2|2|1|3F2A\x1d(k", impresso);
            Assert.Contains("MARIA DA SILVA", impresso);
            Assert.Contains("Prot. Autorização: 135260000012345", impresso);
            Assert.DoesNotContain("PROCON-RJ", impresso);
            Assert.EndsWith(Corte, impresso);

            // Changing the access key prefix in the sample turns on the PROCON-RJ line, which the
            // unchanged sample leaves out.
            Assert.Contains("   PROCON-RJ TEL: 151", ImprimeBematech("/nfce", Dados("nfce").Replace("NFe35", "NFe33")));
        }

        [Fact]
        public void RequisicaoNaBematech()
        {
            string impresso = ImprimeBematech("/requisicao", Dados("requisicao"));

            Assert.Contains("1001     CIMENTO CP II 50KG             3,00    SC   12,75   38,25", impresso);
            Assert.Contains("1002     CIMENTO CP III 50KG            1,00    SC   -12,75  -12,75", impresso);
            Assert.Contains(Linha("VALOR TOTAL", "R$ 25,50"), impresso);
            Assert.Contains(Linha("Dinheiro", "R$ 20,00") + Linha("CREDIÁRIO", "R$ 10,00") + Linha("TROCO", "R$ 4,50"), impresso);
            Assert.Contains(Linha("CPF", "123.456.789-09") + Linha("NOME", "MARIA DA SILVA"), impresso);
            Assert.EndsWith(Corte, impresso);
        }

        [Fact]
        public void FechamentoPdvNaBematech()
        {
            string impresso = ImprimeBematech("/fechamento", Dados("fechamento"));

            Assert.Contains("FECHAMENTO PDV", impresso);
            Assert.Contains("VENDAS DINHEIRO: R$ 1.250,50\r\nVENDAS CARTÃO: R$ 830,00\r\n", impresso);
            Assert.Contains("SALDO CAIXA: R$ 910,50", impresso);
            Assert.EndsWith(Corte, impresso);
        }

        [Fact]
        public void SangriaEReforcoNaBematech()
        {
            JObject dados = JObject.Parse(Dados("transferencia"));
            string sangria = ImprimeBematech("/transferencia", dados.ToString());
            // With tipo set to "2", the same sample prints REFORÇO instead of SANGRIA, with the
            // PDV and the destination swapped.
            dados["xml"]["tipo"] = "2";
            string reforco = ImprimeBematech("/transferencia", dados.ToString());

            Assert.Contains("SANGRIA DE PDV", sangria);
            Assert.Contains("PDV: CAIXA 01   OPERADOR: JOAO\r\nOPERAÇÂO: SANGRIA DE PDV NO VALOR DE R$ 150,00 PARA COFRE\r\n", sangria);
            Assert.EndsWith(Corte, sangria);
            Assert.Contains("PDV: COFRE   OPERADOR: JOAO\r\nOPERAÇÂO: REFORÇO DE PDV NO VALOR DE R$ 150,00 PARA CAIXA 01\r\n", reforco);
            Assert.EndsWith(Corte, reforco);
        }

        [Fact]
        public void ConfiguracaoInvalidaNaoImprime()
        {
            File.WriteAllText(porta, "");
            // With no config file yet, the job is refused before the port is touched.
            Assert.Equal("Não foi realizada configuração da ponte para impressão", Imprime("/nfce", Dados("nfce"), 500));

            Configura("99", porta);
            // An unknown model fails configuration and leaves the port file empty.
            Assert.Equal("Falha ao configurar impressora, verifique o modelo selecionado", Imprime("/nfce", Dados("nfce"), 500));
            Assert.Equal("", File.ReadAllText(porta));

            Configura("7", Path.Combine(pasta, "sem_porta"));
            // A port path that does not exist fails the connection, and no file is created there.
            Assert.Equal("Falha ao conectar na impressora, verifique o endreço digitado", Imprime("/nfce", Dados("nfce"), 500));
            Assert.False(File.Exists(Path.Combine(pasta, "sem_porta")));
        }

        [Fact]
        public void ErroNaImpressaoRespondeAMensagemEEncerra()
        {
            File.WriteAllText(porta, "");
            Configura("7", porta);

            // An empty xml object makes the closing report fail. The port still gets only the cut,
            // so EncerraImpressao runs after the error and nothing else was written.
            Assert.NotEmpty(Imprime("/fechamento", "{\"xml\": {}}", 500));
            Assert.Equal(Corte, File.ReadAllText(porta));
        }

        [Fact]
        public void NFCeNaElgin()
        {
            string impresso = ImprimeNaImpressora("ELGIN i9", "/nfce", Dados("nfce"));

            Assert.StartsWith("\x1b@", impresso);
            Assert.Contains(Linha("VALOR TOTAL", "R$ 40,50"), impresso);
            int chave = impresso.IndexOf("35261212345678000195650010000001231000001234\r\n");
            int qrcode = impresso.IndexOf("1P0https://www.nfce.fazenda.sp.gov.br/qrcode?p=");
            int protocolo = impresso.IndexOf("Prot. Autorização: 135260000012345");
            // Checks the order: access key, then QR data, then the protocol line.
            Assert.True(chave > 0 && qrcode > chave && protocolo > qrcode);
            // The job ends with ESC d 3, a three-line feed, followed by the cut.
            Assert.EndsWith("\x1b" + "d\x03" + Corte, impresso);
        }

        [Fact]
        public void ElginIndisponivelNaoImprime()
        {
            Configura("ELGIN i7", "");

            // A printer with no file in the folder is unavailable, so the job fails and no file is
            // created for it.
            Imprime("/nfce", Dados("nfce"), 500);
            Assert.Empty(Directory.GetFiles(impressoras));

            // A directory with the printer's name lets configuration pass, so the failure comes
            // only when sending and carries closePrinter's message.
            Directory.CreateDirectory(Path.Combine(impressoras, "ELGIN i9"));
            Configura("ELGIN i9", "");
            Assert.Equal("Falha ao enviar a impressão para a impressora ELGIN i9", Imprime("/requisicao", Dados("requisicao"), 500));
        }

        [Fact]
        public void EtiquetasNaZebra()
        {
            string impresso = ImprimeNaImpressora("ZDesigner GC420t", "/etiqueta", Dados("etiqueta"));

            // The sample data holds two labels, each starting with ^XA.
            Assert.Equal(2, Regex.Matches(impresso, @"\^XA").Count);
            // Each field is ^FH hex: it is split on '_', each pair is parsed as a byte, and the
            // bytes are decoded with Encoding.Default back to text.
            string[] campos = Regex.Matches(impresso, @"\^FH\^FD([_0-9a-f]*)\^FS").Cast<Match>()
                .Select(campo => Encoding.Default.GetString(campo.Groups[1].Value.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(hex => Convert.ToByte(hex, 16)).ToArray()))
                .ToArray();
            Assert.Equal(new[] { "JOSÉ DA CONCEIÇÃO", "RUA DAS FLORES, 100", "CENTRO", "MARIA DA SILVA", "AV. BRASIL, 2000", "JARDIM AMÉRICA" }, campos);
            Assert.EndsWith("^XZ\r\n", impresso);
        }

        [Fact]
        public void EtiquetaDeOutroGrupoNaoImprime()
        {
            JObject dados = JObject.Parse(Dados("etiqueta"));
            // With the group id set to 1, nothing is printed, yet the reply is still OK.
            dados["xml"]["group"]["id"] = 1;

            Assert.Equal("", ImprimeNaImpressora("ZDesigner GC420t", "/etiqueta", dados.ToString()));
        }
    }
}
