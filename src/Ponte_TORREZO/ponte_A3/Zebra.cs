using System.Text;
using Newtonsoft.Json.Linq;

namespace Ponte_A3
{
    // Impressora Zebra: etiquetas ZPL enviadas raw à impressora do Windows de nome modelo.
    class Zebra : ImpressaoRaw
    {
        public bool initializePrinter(string modelo)
        {
            return Abre(modelo);
        }

        // Os campos chegam codificados em hexadecimal (_xx) para ^FH, na codificação Encoding.Default:
        // ^CI28 é UTF-8 e ^CI27 a página 1252 do Windows.
        public void printLabel(string modelo, JObject et)
        {
            // The ^CI code must match the encoding the fields were hex-encoded in. Otherwise
            // accented letters print wrong.
            string etiqueta = "^XA^CI" + (Encoding.Default.CodePage == Encoding.UTF8.CodePage ? "28" : "27") + "\r\n";
            etiqueta += "^FO30,30^A0N,40,40^FH^FD" + et["cliente"].Value<string>() + "^FS\r\n";
            etiqueta += "^FO30,90^A0N,30,30^FH^FD" + et["endereco"].Value<string>() + "^FS\r\n";
            etiqueta += "^FO30,140^A0N,30,30^FH^FD" + et["bairro"].Value<string>() + "^FS\r\n";
            etiqueta += "^XZ\r\n";
            // ASCII is enough because the fields are already hex-escaped. Any raw non-ASCII
            // character would become '?'.
            Adiciona(modelo, Encoding.ASCII.GetBytes(etiqueta));
        }
    }
}
