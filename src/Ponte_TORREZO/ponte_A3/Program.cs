/*
 * Runs a local HTTP server that turns each request into one print job: the URL path selects a
 * print routine of Impressora, and the body is its JSON data. Requests are handled one at a time
 * in a loop, and Imprime maps each outcome to a status code and a plain-text reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Ponte_A3
{
    class Program
    {
        /// <summary>
        /// Keys are matched exactly against the URL's absolute path. A query string is ignored, but
        /// a trailing slash or a different letter case finds no route.
        /// </summary>
        private static Dictionary<string, Action<Impressora, JObject>> impressoes = new Dictionary<string, Action<Impressora, JObject>>
        {
            { "/nfce", (impressora, dados) => impressora.imprimeNFCe(dados) },
            { "/requisicao", (impressora, dados) => impressora.imprimeRequisicao(dados) },
            { "/fechamento", (impressora, dados) => impressora.imprimeFechamentoPdv(dados) },
            { "/transferencia", (impressora, dados) => impressora.imprimeTransferencia(dados) },
            { "/etiqueta", (impressora, dados) => impressora.imprimeEtiqueta(dados) },
        };

        static void Main(string[] args)
        {
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add("http://localhost:8090/");
            servidor.Start();
            Console.WriteLine("Ponte_A3 aguardando impressões em http://localhost:8090/");

            while (true)
            {
                HttpListenerContext contexto = servidor.GetContext();
                // The body is read as UTF-8 before dispatch. An empty body fails later in
                // JObject.Parse and yields 500.
                string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                contexto.Response.StatusCode = Imprime(AppDomain.CurrentDomain.BaseDirectory,
                    contexto.Request.Url.AbsolutePath, corpo, out string resposta);
                // The wildcard CORS header lets pages from any origin read the reply.
                contexto.Response.AddHeader("Access-Control-Allow-Origin", "*");
                contexto.Response.ContentType = "text/plain; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        // Uma impressão: o corpo é o JSON que o método de impressão do caminho recebe.
        public static int Imprime(string caminho_app, string caminho, string corpo, out string resposta)
        {
            // Brazilian culture on this thread makes numbers formatted during the job use comma
            // decimals, as in "R$ 40,50".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");

            if (!impressoes.TryGetValue(caminho, out Action<Impressora, JObject> impressao))
            {
                resposta = "Impressão desconhecida: " + caminho;
                return 404;
            }

            Impressora impressora = new Impressora();
            bool configurada = false;
            try
            {
                JObject dados = JObject.Parse(corpo);
                // Parsing comes first, so a malformed body fails before any configuration is
                // loaded. Both configuration steps must return true for printing to run.
                configurada = impressora.carregaConfiguracao(caminho_app) && impressora.configura();
                if (configurada)
                {
                    try
                    {
                        impressao(impressora, dados);
                    }
                    finally
                    {
                        // Runs even when the print routine throws, so a job that has started is
                        // closed out; the tests expect a cut on the port in that case.
                        impressora.EncerraImpressao();
                    }
                }
            }
            catch (Exception ex)
            {
                impressora.Message_error = ex.Message;
            }

            // Success needs both a configured printer and an empty Message_error. Otherwise the
            // reply is that message, or empty text, with status 500.
            if (configurada && string.IsNullOrEmpty(impressora.Message_error))
            {
                resposta = "OK";
                return 200;
            }
            resposta = impressora.Message_error ?? "";
            return 500;
        }
    }
}
