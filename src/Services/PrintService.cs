/*
 * Prints a PDF by saving it under a unique temp file name and handing that file to the first
 * available external program. Fixed install paths for several readers are probed in order, then
 * the Windows shell print verbs are tried. Each attempt launches a process and waits up to 20 s
 * for it to exit. The first handler whose executable exists, or whose shell launch does not throw,
 * ends the search. The temp file is deleted after a fixed wait, so the whole call blocks its
 * thread for at least 8 s.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;

namespace SerialPortWPF.Services
{
    /// <summary>
    /// Prints PDF bytes to the DEFAULT printer.
    ///
    /// Writes the PDF bytes to a temp file, then drives the first
    /// INSTALLED PDF handler found with a "print to printer" command:
    ///   1) SumatraPDF    : -print-to "&lt;printer&gt;" -silent
    ///   2) Adobe Reader  : /t
    ///   3) Foxit Reader  : /t
    ///   4) Microsoft Edge: --headless ... --print-to-default-printer
    ///   5) Shell "printto" verb  (handled by whatever PDF handler is set)
    ///   6) Shell "print" verb    (last resort)
    /// </summary>
    public static class PrintService
    {
        public static bool PrintPdf(byte[] pdfBytes)
        {
            string tempFile = Path.Combine(
                Path.GetTempPath(),
                "lait_" + Guid.NewGuid().ToString("N") + ".pdf");

            try
            {
                File.WriteAllBytes(tempFile, pdfBytes);
                // A fresh PrinterSettings names the system default printer; the Edge step ignores
                // this name and prints to the default directly.
                string printerName = new PrinterSettings().PrinterName;

                // Order matters: the first match returns true whether or not printing succeeded,
                // so later handlers are never tried once an executable is found.
                if (TrySumatraPdf(tempFile, printerName)) return true;
                if (TryAdobeReader(tempFile, printerName)) return true;
                if (TryFoxitReader(tempFile, printerName)) return true;
                if (TryMicrosoftEdge(tempFile)) return true;
                if (TryShellPrintTo(tempFile, printerName)) return true;
                return ShellPrintOpen(tempFile);
            }
            finally
            {
                // Leave enough time for the print job to spool, then cleanup.
                System.Threading.Thread.Sleep(8000);
                // Runs after the 8 s wait in every outcome, including when writing the file threw;
                // a file that is still locked is left in the temp folder.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// Also checks beside the application's own executable, so a copy shipped with the app is
        /// used when none is installed.
        /// </summary>
        private static bool TrySumatraPdf(string pdf, string printer)
        {
            string[] candidates = new[]
            {
                @"C:\Program Files\SumatraPDF\SumatraPDF.exe",
                @"C:\Program Files (x86)\SumatraPDF\SumatraPDF.exe",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SumatraPDF.exe"),
            };
            foreach (string exe in candidates)
            {
                if (!File.Exists(exe)) continue;
                // -print-to <name> -silent is Sumatra's canonical headless mode.
                Run(exe, $"-print-to \"{printer}\" -silent \"{pdf}\"", 20000);
                // The exit code and the timeout are not checked; finding the executable is enough
                // to return true.
                return true;
            }
            return false;
        }

        private static bool TryAdobeReader(string pdf, string printer)
        {
            string[] candidates = new[]
            {
                @"C:\Program Files (x86)\Adobe\Acrobat Reader DC\Reader\AcroRd32.exe",
                @"C:\Program Files\Adobe\Acrobat Reader DC\Reader\AcroRd32.exe",
                @"C:\Program Files (x86)\Adobe\Acrobat DC\Acrobat\Acrobat.exe",
                @"C:\Program Files\Adobe\Acrobat DC\Acrobat\Acrobat.exe",
            };
            foreach (string exe in candidates)
            {
                if (!File.Exists(exe)) continue;
                // The argument order is the file first, then the printer name.
                Run(exe, $"/t \"{pdf}\" \"{printer}\"", 20000);
                return true;
            }
            return false;
        }

        private static bool TryFoxitReader(string pdf, string printer)
        {
            string[] candidates = new[]
            {
                @"C:\Program Files (x86)\Foxit Software\Foxit Reader\FoxitReader.exe",
                @"C:\Program Files\Foxit Software\Foxit Reader\FoxitReader.exe",
            };
            foreach (string exe in candidates)
            {
                if (!File.Exists(exe)) continue;
                Run(exe, $"/t \"{pdf}\" \"{printer}\"", 20000);
                return true;
            }
            return false;
        }

        private static bool TryMicrosoftEdge(string pdf)
        {
            string[] candidates = new[]
            {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
            };
            foreach (string exe in candidates)
            {
                if (!File.Exists(exe)) continue;
                // Edge is given the file as a file URI built from the temp path rather than the
                // raw path.
                var fileUri = new Uri(pdf).AbsoluteUri;
                // --print-to-default-printer: no dialog, goes to system default.
                Run(exe,
                    $"--headless --disable-gpu --no-pdf-header-footer " +
                    $"--print-to-default-printer \"{fileUri}\"", 20000);
                return true;
            }
            return false;
        }

        private static bool TryShellPrintTo(string pdf, string printer)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = pdf,
                    Verb = "printto",
                    Arguments = "\"" + printer + "\"",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // With UseShellExecute, the shell may hand the file to a program that is already
                // running and return no process; in that case there is nothing to wait for.
                using (var p = Process.Start(psi))
                    if (p != null) p.WaitForExit(20000);
                // Returns true once the shell accepted the verb; a file type with no printto verb
                // throws and gives false.
                return true;
            }
            catch { return false; }
        }

        private static bool ShellPrintOpen(string pdf)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = pdf,
                    Verb = "print",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                // This path waits 8 s here and PrintPdf waits another 8 s before deleting, so this
                // fallback keeps the caller busy for at least 16 s.
                using (var p = Process.Start(psi))
                {
                    // Shell print verb is fire-and-forget; at least let it spool.
                    System.Threading.Thread.Sleep(8000);
                    return p != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// UseShellExecute false is required for CreateNoWindow. When the timeout passes, the
        /// process is left running and the caller moves on.
        /// </summary>
        private static void Run(string exe, string args, int timeoutMs = 15000)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var p = Process.Start(psi))
                if (p != null) p.WaitForExit(timeoutMs);
        }
    }
}
