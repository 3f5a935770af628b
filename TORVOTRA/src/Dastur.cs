/*
 * A named mutex allows one copy per session: a later launch only forwards --kassa through
 * KassaOynasi.Chaqir and exits, while the first sets up screen, HTTP and visual-style defaults and
 * runs the Belgi form.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TORVOTRA
{
    static class Dastur
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool kassa = Array.IndexOf(args, "--kassa") >= 0;

            // Bitta nusxa — sessiya bo'yicha (Local\)
            bool birinchi;
            // The using block holds the mutex until Application.Run returns, so the lock lasts the
            // whole session.
            using (new Mutex(true, "Local\\TorvotraIlova", out birinchi))
            {
                if (!birinchi)
                {
                    // Allaqachon ishlayapti — shunga ulan, qayta ishga tushirma
                    if (kassa) KassaOynasi.Chaqir();
                    return;
                }

                // Kassa o'lchami shakldan OLDIN
                KassaOynasi.EkranniSozla();

                System.Net.ServicePointManager.Expect100Continue = false;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Belgi(kassa));
            }
        }
    }
}
