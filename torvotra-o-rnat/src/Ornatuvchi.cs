/*
 * Installs or removes the checkout software using resources embedded in this executable. Main
 * picks a mode from the arguments. Both modes create a fresh folder that only Administrators and
 * SYSTEM can open, place the needed scripts there, run one through PowerShell, and delete the
 * folder in a finally block. Removal also drops the uninstall registry entry and schedules the
 * executable and its folder for deletion at reboot. The process exit code is 0 only when the
 * script returned 0; cancellation, script failure or any exception gives 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TORVOTRA
{
    // TORVOTRA — internetsiz o'rnatuvchi: bitta EXE. Ikki ishni bajaradi:
    //   torvotra-o-rnat.exe            - o'rnatadi
    //   torvotra-o-rnat.exe /uninstall - o'chiradi
    static class Ornatuvchi
    {
        const string NOMI = "TORVOTRA kassa";
        /// <summary>
        /// Key under HKLM; removal deletes it together with all its subkeys.
        /// </summary>
        const string ROYXAT = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TORVOTRA";

        /// <summary>
        /// Win32 flag for MoveFileEx; with a null destination it marks the source for deletion at
        /// the next restart.
        /// </summary>
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string eski, string yangi, int bayroq);

        [STAThread]
        static int Main(string[] args)
        {
            // Any one quiet switch suppresses every message box, including the error box below.
            bool sukut = Bor(args, "/S") || Bor(args, "/silent") || Bor(args, "/quiet") || Bor(args, "/q");
            try
            {
                Application.EnableVisualStyles();
                // /uninstall wins over installing, wherever it appears among the arguments.
                return Bor(args, "/uninstall") ? Ochir(sukut) : Ornat(sukut);
            }
            catch (Exception ex)
            {
                if (!sukut) MessageBox.Show("Xato: " + ex.Message, NOMI, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Matches whole arguments, ignoring case: "/s" counts, "/S:1" does not.
        /// </summary>
        static bool Bor(string[] args, string kalit)
        {
            foreach (var a in args)
                if (string.Equals(a, kalit, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---------------- O'RNATISH ----------------
        static int Ornat(bool sukut)
        {
            string papka = Papka();
            try
            {
                // The folder was just created and is empty, so extraction cannot collide with
                // existing files.
                using (Stream a = Resurs("paket.zip"))
                using (var arxiv = new ZipArchive(a, ZipArchiveMode.Read))
                    arxiv.ExtractToDirectory(papka);

                // Trimmed so a trailing newline in the file does not reach the script arguments.
                string versiya = File.ReadAllText(Path.Combine(papka, "versiya.txt")).Trim();
                int kod = PowerShell(Path.Combine(papka, "ornatish.ps1"), "-Paket -PaketVersiya " + versiya, papka, sukut);

                if (!sukut)
                {
                    if (kod == 0)
                        MessageBox.Show(
                            "TORVOTRA o'rnatildi.\n\n" +
                            "Kassa ish stolidagi \"TORVOTRA kassa\" yorlig'i bilan ochiladi. " +
                            "Chek printerini USB bilan ulang: dastur uni o'zi topadi.",
                            NOMI, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show(
                            "O'rnatish tugamadi (kod " + kod + ").\n\n" +
                            @"O'rnatish jurnali: C:\ProgramData\TORVOTRA\jurnal",
                            NOMI, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // Any nonzero script code, for example 3, is shown to the user but returned as 1.
                return kod == 0 ? 0 : 1;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the result or an exception
                // already in flight.
                try { Directory.Delete(papka, true); } catch (Exception) { }
            }
        }

        // ---------------- O'CHIRISH ----------------
        static int Ochir(bool sukut)
        {
            // Cancelling returns 1 before any folder is created or anything is changed.
            if (!sukut && MessageBox.Show(
                    "TORVOTRA kassa va chek dasturi shu kompyuterdan o'chiriladi: " +
                    "bu kompyuterdan chek chiqmay qoladi.\n\nDavom etasizmi?",
                    NOMI, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return 1;

            string papka = Papka();
            int kod;
            try
            {
                // Both scripts are copied into the one folder, which is also the working directory
                // for the run.
                foreach (string nom in new[] { "ochirish.ps1", "umumiy.ps1" })
                {
                    using (Stream manba = Resurs(nom))
                    using (FileStream nusxa = File.Create(Path.Combine(papka, nom)))
                        manba.CopyTo(nusxa);
                }
                // The window is always hidden, even without a quiet switch, because confirmation
                // already happened above. If this throws, the exception reaches Main and the
                // registry and reboot steps below are skipped.
                kod = PowerShell(Path.Combine(papka, "ochirish.ps1"), "-Sukut", papka, true);
            }
            finally
            {
                try { Directory.Delete(papka, true); } catch (Exception) { }
            }

            // Hamma narsa o'chgach — o'zimizning kalitimiz qoladi.
            // MoveFileEx EXE va uning papkasini reboot paytida o'chirishni rejalashtiradi.
            try { Registry.LocalMachine.DeleteSubKeyTree(ROYXAT, false); }
            catch (Exception) { }

            // Reached whatever the script's exit code was; the registry entry is already gone, and
            // the false argument there makes a missing key no error.
            string ozim = Application.ExecutablePath;
            if (File.Exists(ozim))
            {
                // A running executable cannot delete itself, so it is queued for deletion at
                // restart; the return values are not checked.
                MoveFileEx(ozim, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                // Queued after the executable so the folder is handled once the file has been
                // removed.
                MoveFileEx(Path.GetDirectoryName(ozim), null, MOVEFILE_DELAY_UNTIL_REBOOT);
            }

            if (!sukut)
                MessageBox.Show(
                    kod == 0 ? "TORVOTRA shu kompyuterdan o'chirildi."
                             : "O'chirish to'liq tugamadi (kod " + kod + ").",
                    NOMI, MessageBoxButtons.OK, kod == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            return kod == 0 ? 0 : 1;
        }

        // .exe ichiga joylangan manba fayl.
        static Stream Resurs(string nom)
        {
            // The name must match the embedded resource exactly; the caller disposes the returned
            // stream.
            var oqim = Assembly.GetExecutingAssembly().GetManifestResourceStream(nom);
            if (oqim == null) throw new Exception("o'rnatuvchi buzilgan: ichida " + nom + " yo'q. Uni qayta yuklab oling.");
            return oqim;
        }

        // Faqat Administratorlar va SYSTEM kira oladigan vaqtinchalik papka.
        static string Papka()
        {
            var huquqlar = new DirectorySecurity();
            // Turns off inheritance and discards inherited rules, so only the two rules added
            // below apply.
            huquqlar.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                huquqlar.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));

            // The GUID in "N" format is 32 hex digits with no hyphens, so every run gets a new
            // folder name.
            string p = Path.Combine(Path.GetTempPath(), "torvotra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p, huquqlar);
            return p;
        }

        // ---------------- SKRIPTNI ISHGA TUSHIRISH ----------------
        static int PowerShell(string skript, string qoshimcha, string papka, bool yashir)
        {
            // Uses the full path under the system directory instead of a PATH lookup.
            string ps = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            // The script path is quoted; the extra arguments are appended exactly as given.
            var boshlash = new ProcessStartInfo(ps,
                "-NoProfile -ExecutionPolicy Bypass -File \"" + skript + "\" " + qoshimcha)
            {
                UseShellExecute = false,
                CreateNoWindow = yashir,
                WorkingDirectory = papka
            };
            // Waits with no timeout for the script to exit; its exit code becomes the result.
            using (Process p = Process.Start(boshlash))
            { p.WaitForExit(); return p.ExitCode; }
        }
    }
}
