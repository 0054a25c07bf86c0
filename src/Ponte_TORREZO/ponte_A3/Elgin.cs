/*
 * Builds an ESC/POS byte stream for a Windows printer. Each method appends one command, or text in
 * Encoding.Default, to the buffer inherited from ImpressaoRaw, and nothing reaches the printer
 * until closePrinter sends it. initializePrinter must succeed first: it checks that the printer
 * can be opened and queues ESC @, which resets the printer's modes.
 */
using System.Text;

namespace Ponte_A3
{
    // Impressora Elgin: comandos ESC/POS enviados raw à impressora do Windows de nome modelo.
    class Elgin : ImpressaoRaw
    {
        private const byte ESC = 0x1B;
        private const byte GS = 0x1D;

        public bool initializePrinter(string modelo)
        {
            if (!Abre(modelo))
            {
                return false;
            }
            Adiciona(modelo, ESC, (byte)'@');
            return true;
        }

        public void normalModeText(string modelo)
        {
            Adiciona(modelo, ESC, (byte)'!', 0);
        }

        public void charFontAText(string modelo)
        {
            Adiciona(modelo, ESC, (byte)'M', 0);
        }

        public void charFontBText(string modelo)
        {
            Adiciona(modelo, ESC, (byte)'M', 1);
        }

        public void UnderlineModeText(string modelo)
        {
            Adiciona(modelo, ESC, (byte)'-', 1);
        }

        public void DoubleWidthText(string modelo)
        {
            Adiciona(modelo, GS, (byte)'!', 0x10);
        }

        public void emphasizedModeText(string modelo)
        {
            Adiciona(modelo, ESC, (byte)'E', 1);
        }

        public void SelectJustification(string modelo, int justificacao)
        {
            // The int is cast to byte, so values above 255 wrap. ESC/POS uses 0, 1 and 2 for left,
            // centre and right.
            Adiciona(modelo, ESC, (byte)'a', (byte)justificacao);
        }

        public void printText(string modelo, string texto)
        {
            Adiciona(modelo, Encoding.Default.GetBytes(texto));
        }

        // QR code modelo 2, módulo de 5 pontos, correção de erro M.
        public void printQrcode(string texto, string modelo)
        {
            byte[] dados = Encoding.Default.GetBytes(texto);
            // The GS ( k length also counts the three bytes '1', 'P' and '0' that precede the
            // data. A 300-byte text gives 303, sent as low byte 47 and high byte 1.
            int total = dados.Length + 3;
            Adiciona(modelo, GS, (byte)'(', (byte)'k', 4, 0, (byte)'1', (byte)'A', (byte)'2', 0);
            Adiciona(modelo, GS, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'C', 5);
            Adiciona(modelo, GS, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'E', (byte)'1');
            Adiciona(modelo, GS, (byte)'(', (byte)'k', (byte)(total % 256), (byte)(total / 256), (byte)'1', (byte)'P', (byte)'0');
            Adiciona(modelo, dados);
            // Prints the symbol stored by the previous command.
            Adiciona(modelo, GS, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'Q', (byte)'0');
        }

        public void lineFeed(string modelo, int linhas)
        {
            // Feeds the given number of lines; the byte cast wraps values above 255.
            Adiciona(modelo, ESC, (byte)'d', (byte)linhas);
        }

        public void CutPaper(string modelo)
        {
            Adiciona(modelo, GS, (byte)'V', 0);
        }
    }
}
