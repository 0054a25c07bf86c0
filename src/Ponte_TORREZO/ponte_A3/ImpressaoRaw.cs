/*
 * Collects a print job as bytes in memory and sends it in one piece through the Windows spooler.
 * The RAW datatype passes the bytes to the printer unchanged. Subclasses call Abre to check the
 * printer and Adiciona to append commands; closePrinter then opens the printer, writes the whole
 * buffer as one document and empties the buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ponte_A3
{
    // Documento de bytes enviado raw à impressora do Windows de um nome, pelo spooler (winspool.drv).
    class ImpressaoRaw
    {
        /// <summary>
        /// Fields are laid out in order as the spooler's level-1 document info. Leaving pOutputFile
        /// null sends the job to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DocInfo
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string nome, out IntPtr impressora, IntPtr padrao);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi)]
        private static extern int StartDocPrinter(IntPtr impressora, int nivel, [In] DocInfo documento);

        [DllImport("winspool.Drv")]
        private static extern bool StartPagePrinter(IntPtr impressora);

        [DllImport("winspool.Drv")]
        private static extern bool WritePrinter(IntPtr impressora, byte[] bytes, int total, out int escritos);

        [DllImport("winspool.Drv")]
        private static extern bool EndPagePrinter(IntPtr impressora);

        [DllImport("winspool.Drv")]
        private static extern bool EndDocPrinter(IntPtr impressora);

        [DllImport("winspool.Drv")]
        private static extern bool ClosePrinter(IntPtr impressora);

        private string impressora;
        private List<byte> documento = new List<byte>();

        protected bool Abre(string modelo)
        {
            if (!OpenPrinter(modelo, out IntPtr handle, IntPtr.Zero))
            {
                return false;
            }
            // The handle is only a probe; the printer is opened again when the job is sent.
            ClosePrinter(handle);
            impressora = modelo;
            return true;
        }

        protected void Adiciona(string modelo, params byte[] bytes)
        {
            // Each call overwrites the target name, so the last name passed wins.
            impressora = modelo;
            documento.AddRange(bytes);
        }

        public void closePrinter()
        {
            // An empty buffer counts as sent, so nothing is opened and no exception is thrown.
            bool enviado = documento.Count == 0;
            if (!enviado && OpenPrinter(impressora, out IntPtr handle, IntPtr.Zero))
            {
                if (StartDocPrinter(handle, 1, new DocInfo { pDocName = "Ponte_A3", pDatatype = "RAW" }) > 0)
                {
                    StartPagePrinter(handle);
                    // Success needs the write to report every byte as written and both end calls
                    // to succeed. A failed StartDocPrinter leaves it false.
                    enviado = WritePrinter(handle, documento.ToArray(), documento.Count, out int escritos) && escritos == documento.Count;
                    enviado &= EndPagePrinter(handle);
                    enviado &= EndDocPrinter(handle);
                }
                ClosePrinter(handle);
            }
            // The buffer is cleared before the throw, so a failed job is discarded rather than
            // sent again on the next call.
            documento.Clear();
            if (!enviado)
            {
                throw new Exception("Falha ao enviar a impressão para a impressora " + impressora);
            }
        }
    }
}
