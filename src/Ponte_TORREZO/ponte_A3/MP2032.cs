/*
 * Declares entry points of the native MP2032.dll as static methods for direct calls. Each returns
 * the library's int result, and string arguments are marshalled as ANSI, the DllImport default.
 */
using System.Runtime.InteropServices;

namespace Ponte_A3
{
    class MP2032
    {
        [DllImport("MP2032.dll")]
        public static extern int ConfiguraModeloImpressora(int modelo);

        [DllImport("MP2032.dll")]
        public static extern int IniciaPorta(string porta);

        [DllImport("MP2032.dll")]
        public static extern int FormataTX(string texto, int tipoLetra, int italico, int sublinhado, int expandido, int enfatizado);

        [DllImport("MP2032.dll")]
        public static extern int ConfiguraCodigoBarras(int altura, int largura, int posicaoCaracteres, int fonte, int margem);

        /// <summary>
        /// Arguments pass through to the library unchecked.
        /// </summary>
        [DllImport("MP2032.dll")]
        public static extern int ImprimeCodigoQRCODE(int correcaoErro, int tamanhoModulo, int tipo, int versao, int modoCodificacao, string dados);

        [DllImport("MP2032.dll")]
        public static extern int AcionaGuilhotina(int modo);

        [DllImport("MP2032.dll")]
        public static extern int FechaPorta();
    }
}
