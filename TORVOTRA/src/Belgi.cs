/*
 * Runs the tray icon as the application context. A five-second UI timer asks the local receipt
 * service for its "holat" status on a worker thread, and the parsed reply is posted back to the UI
 * thread, where Korsat rebuilds the menu rows, icon and tooltip from it. Xabarlar compares each
 * result with fields kept from the previous refresh to pick which balloon, if any, to show. Menu
 * commands go through Buyruq, which greys out the items, sends the request off the UI thread and
 * then starts a fresh poll. A named event lets another process ask this one to open the cashier
 * window, and a second timer downloads and silently runs updates only while that window is closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TORVOTRA
{
    // Bildirishnoma belgisi - chek dasturi menyusi shu yerda
    internal sealed class Belgi : ApplicationContext
    {
        /// <summary>
        /// Worker-thread callbacks for polls, commands and the named-event wait are posted through
        /// this context so that fields and controls are only touched on the UI thread; a new
        /// WinForms context is created when none is installed yet.
        /// </summary>
        private readonly SynchronizationContext ui;
        private readonly NotifyIcon belgi = new NotifyIcon();
        private readonly ContextMenuStrip menyu = new ContextMenuStrip();
        private readonly Icon asl;
        /// <summary>
        /// Warning variant built once from asl; it is shown for every problem state except the
        /// initial wait for a first reply.
        /// </summary>
        private readonly Icon ogoh;
        private readonly System.Windows.Forms.Timer taymer = new System.Windows.Forms.Timer();
        /// <summary>
        /// The first check runs 15 s after start; YangilanishniTekshir then raises the interval to
        /// 30 minutes, and closing the cashier window sets it back to 15 s.
        /// </summary>
        private readonly System.Windows.Forms.Timer yangilanish = new System.Windows.Forms.Timer { Interval = 15000 };
        private readonly ToolStripMenuItem printerQator, holatQator, dokonQator, oshxonaQator;
        private readonly ToolStripMenuItem kassa, sinov, almashtir;

        private Dictionary<string, object> holat;
        /// <summary>
        /// Consecutive failed polls; any good reply resets it to 0, and three or more switch the
        /// display to "not responding" even though an older holat is still held.
        /// </summary>
        private int javobsiz;
        /// <summary>
        /// Stops polls from overlapping: a tick that arrives while a request is still outstanding
        /// (up to its 4 s timeout) is skipped.
        /// </summary>
        private bool sorayapti;
        /// <summary>
        /// True while a command is in flight; it disables the test and switch items and makes
        /// Almashtir return early.
        /// </summary>
        private bool band;

        /// <summary>
        /// Last kalit other than "kutish"; it stays empty until a first real status, which keeps
        /// the startup transitions silent.
        /// </summary>
        private string oldingiHolat = "";
        private string oldingiNomzodlar = "";
        /// <summary>
        /// Empty means no status reply has arrived yet, so a switch record already present at
        /// startup is never announced; after the first reply it holds either a "vaqt" value or "-".
        /// </summary>
        private string almashdi = "";
        /// <summary>
        /// Action tag of the latest balloon; each Xabar overwrites it, so clicking an older balloon
        /// after a newer one acts on the newer tag.
        /// </summary>
        private string xabarIshi = "";

        // Boshqa nusxa kassani ochishni so'raganda ko'tariluvchi chaqiruv
        private EventWaitHandle chaqiruv;
        /// <summary>
        /// Registration of the wait on chaqiruv; Dispose unregisters it before the handle is
        /// closed.
        /// </summary>
        private RegisteredWaitHandle kutish;

        private KassaOynasi oyna;

        private bool yangilanishTekshirilmoqda;

        public Belgi(bool kassaniOch)
        {
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            asl = AslBelgi();
            ogoh = OgohBelgi(asl);

            const string dasturNomi = "TORVOTRA chek dasturi";

            ToolStripMenuItem sarlavha = new ToolStripMenuItem(dasturNomi);
            sarlavha.Enabled = false;
            sarlavha.Font = new Font(menyu.Font, FontStyle.Bold);

            // Four disabled rows that only display text; Korsat sets their texts and visibility.
            printerQator = Qator();
            holatQator = Qator();
            dokonQator = Qator();
            oshxonaQator = Qator();

            kassa = new ToolStripMenuItem("Kassani ochish", null, delegate { KassaniOch(); });
            kassa.Font = new Font(menyu.Font, FontStyle.Bold);

            sinov = new ToolStripMenuItem("Sinov cheki", null, delegate { SinovCheki(); });
            almashtir = new ToolStripMenuItem("Printerni almashtirish...", null, delegate { Almashtir(); });

            menyu.Items.AddRange(new ToolStripItem[] {
                sarlavha, printerQator, holatQator, dokonQator, oshxonaQator,
                new ToolStripSeparator(),
                kassa, sinov, almashtir
            });

            belgi.Icon = asl;
            belgi.Text = "TORVOTRA";
            belgi.ContextMenuStrip = menyu;
            belgi.Visible = true;

            // Winform belgisining sukut chap-tugma menyusi yo'q - uni o'zimiz chiqaramiz
            belgi.MouseUp += delegate(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // Looks up NotifyIcon's non-public ShowContextMenu by reflection and invokes it,
                // so a left click opens the same menu as a right click; if the lookup returns null
                // the click does nothing.
                MethodInfo korsat = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (korsat != null) korsat.Invoke(belgi, null);
            };

            belgi.BalloonTipClicked += delegate
            {
                // Only balloons tagged "tanla" (new candidate printers found) open the switch flow
                // when clicked.
                if (xabarIshi == "tanla") Almashtir();
            };

            // Runs before any reply exists: holat is null and javobsiz is 0, so the menu shows the
            // waiting state with the normal icon.
            Korsat();

            taymer.Interval = 5000;
            taymer.Tick += delegate { Sora(); };
            taymer.Start();
            // Polls at once instead of waiting for the first 5 s tick.
            Sora();

            // Auto-reset event in the session's Local namespace, so each Set from another process
            // wakes the wait exactly once.
            chaqiruv = new EventWaitHandle(false, EventResetMode.AutoReset, KassaOynasi.CHAQIRUV);
            // The callback runs on a pool thread and is posted to the UI thread because KassaniOch
            // creates a form; timeout -1 waits forever and executeOnlyOnce false keeps the
            // registration alive after each signal.
            kutish = ThreadPool.RegisterWaitForSingleObject(chaqiruv, delegate { ui.Post(delegate { KassaniOch(); }, null); }, null, -1, false);

            if (kassaniOch) KassaniOch();

            yangilanish.Tick += delegate { YangilanishniTekshir(); };
            yangilanish.Start();
        }

        private async void YangilanishniTekshir()
        {
            // Skips while a check is running or the cashier window is open, so an installer is not
            // started while the cashier is in use; the window test is repeated after the download
            // because it may have opened meanwhile.
            if (yangilanishTekshirilmoqda || (oyna != null && !oyna.IsDisposed)) return;
            yangilanishTekshirilmoqda = true;
            // Raised before the work starts, so the next tick comes 30 minutes later whether this
            // check succeeds or fails.
            yangilanish.Interval = 1800000;
            string fayl = null;
            try
            {
                // Runs off the UI thread; a null result means there is nothing to install,
                // otherwise it is a file path that gets started.
                fayl = await Task.Run(delegate { return Yangilanish.Yukla(); });
                if (fayl == null || (oyna != null && !oyna.IsDisposed)) return;
                // Starts the file with "/S"; the "runas" verb asks for elevation and needs
                // UseShellExecute set to true.
                ProcessStartInfo ornatuvchi = new ProcessStartInfo(fayl, "/S");
                ornatuvchi.UseShellExecute = true;
                ornatuvchi.Verb = "runas";
                using (Process process = Process.Start(ornatuvchi))
                {
                    if (process == null) return;
                    Xabar("TORVOTRA yangilanmoqda", "O'rnatish tugagach kassa qayta ochiladi.", ToolTipIcon.Info, "");
                    // Waits for exit on a pool thread so the UI keeps polling; exit code 0 stops
                    // the update timer, any other code is reported in a balloon.
                    int kod = await Task.Run(delegate { process.WaitForExit(); return process.ExitCode; });
                    if (kod == 0) yangilanish.Stop();
                    else Xabar("Yangilanish tugamadi", "O'rnatuvchi xato kodi: " + kod, ToolTipIcon.Warning, "");
                }
            }
            catch (Win32Exception) { /* administrator-ning rad etishi */ }
            catch (Exception) { }
            finally
            {
                // The path is passed to Tozala whenever a download returned one, whether the
                // install succeeded, failed or threw, and the flag is cleared so later ticks can
                // run.
                if (fayl != null) Yangilanish.Tozala(fayl);
                yangilanishTekshirilmoqda = false;
            }
        }

        /// <summary>
        /// Prefers an absolute https address from kassa-manzil.txt beside the executable; any other
        /// scheme, invalid text or read error falls through to the "server" value from the last
        /// status, trailing slashes removed and "/panel/kassa" appended, or the built-in host when
        /// that value is empty.
        /// </summary>
        private string KassaManzili()
        {
            try
            {
                string fayl = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "kassa-manzil.txt");
                if (File.Exists(fayl))
                {
                    string m = File.ReadAllText(fayl).Trim();
                    Uri u;
                    if (Uri.TryCreate(m, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps) return m;
                }
            }
            catch (Exception) { }
            string server = JsonReader.Matn(holat, "server");
            return (server == "" ? "https://www.torvotra.com" : server.TrimEnd('/')) + "/panel/kassa";
        }

        private static ToolStripMenuItem Qator()
        {
            return new ToolStripMenuItem("") { Enabled = false };
        }

        private static Icon AslBelgi()
        {
            // Loads the embedded icon at the system small-icon size; the stock application icon is
            // used when the resource is missing.
            Size o = SystemInformation.SmallIconSize;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("torvotra.ico"))
            {
                if (s != null) return new Icon(s, o);
            }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Reads the ICO directory of the embedded icon and picks the smallest frame at least o
        /// pixels wide: the count is at offset 4, 16-byte entries start at offset 6, and a width
        /// byte of 0 means 256. With frames of 16, 32 and 256 and o = 20, the 32 frame is chosen
        /// and scaled down to 20×20.
        /// </summary>
        private static Bitmap KadrRasmi(int o)
        {
            try
            {
                byte[] bayt;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("torvotra.ico"))
                using (MemoryStream buf = new MemoryStream())
                {
                    if (s == null) return null;
                    s.CopyTo(buf);
                    bayt = buf.ToArray();
                }
                // tanlangan is the chosen entry index and tanlanganEni its width; tanlanganEni
                // starts at int.MaxValue so the first wide-enough frame always qualifies.
                int soni = BitConverter.ToUInt16(bayt, 4), tanlangan = -1, tanlanganEni = int.MaxValue;
                for (int x = 0; x < soni; x++)
                {
                    int eni = bayt[6 + 16 * x] == 0 ? 256 : bayt[6 + 16 * x];
                    if (eni >= o && eni < tanlanganEni) { tanlangan = x; tanlanganEni = eni; }
                }
                // Null when every frame is narrower than o; OgohBelgi then falls back to ToBitmap.
                if (tanlangan < 0) return null;
                // In each entry, offset +8 holds the byte size of the image data and +12 its
                // position in the file.
                int uz = BitConverter.ToInt32(bayt, 6 + 16 * tanlangan + 8), ofs = BitConverter.ToInt32(bayt, 6 + 16 * tanlangan + 12);
                // Kadrning o'zi PNG bo'lishi shart - aks holda kadr o'rniga dastlabki holat surahatni ko'rsatish
                // uchun null qaytaramiz
                if (bayt[ofs] != 0x89 || bayt[ofs + 1] != 0x50) return null;
                // The stream covers only this frame's bytes.
                using (Image kadr = Image.FromStream(new MemoryStream(bayt, ofs, uz)))
                {
                    // Redrawn at exactly o×o with bicubic sampling, so the badge is painted at the
                    // same width as the tray icon.
                    Bitmap chiz = new Bitmap(o, o);
                    using (Graphics g = Graphics.FromImage(chiz))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(kadr, new Rectangle(0, 0, o, o));
                    }
                    return chiz;
                }
            }
            catch (Exception) { return null; }
        }

        // Xato belgisi - aynan shuncha o'lchamdagi kadrga qizil ellivchi belgi qo'yiladi
        private static Icon OgohBelgi(Icon asl)
        {
            // A redrawn PNG frame is preferred as the base; otherwise the small icon itself is
            // converted.
            Bitmap bitmap = KadrRasmi(asl.Width) ?? asl.ToBitmap();
            using (Graphics grafika = Graphics.FromImage(bitmap))
            {
                grafika.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The badge is 60% of the width and anchored bottom-right: at 16 px, o = 10 (9.6
                // rounded), the ellipse sits at (6,6) with size 9×9, the outline is max(1, 16/16)
                // = 1 px and the "!" is 5.5 px high.
                int o = (int)Math.Round(bitmap.Width * 0.6);
                Rectangle r = new Rectangle(bitmap.Width - o, bitmap.Height - o, o - 1, o - 1);
                using (Brush fon = new SolidBrush(Color.FromArgb(220, 38, 38))) grafika.FillEllipse(fon, r);
                using (Pen chegara = new Pen(Color.White, Math.Max(1.0f, bitmap.Width / 16.0f)))
                    grafika.DrawEllipse(chegara, r);
                using (Font shrift = new Font("Segoe UI", o * 0.55f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat markaz = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    grafika.DrawString("!", shrift, Brushes.White, new RectangleF(r.X, r.Y + 0.5f, r.Width, r.Height), markaz);
            }
            return Icon.FromHandle(bitmap.GetHicon());
        }

        private void Sora()
        {
            if (sorayapti) return;
            sorayapti = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string matn;
                // 4000 ms timeout; only status 200 is parsed, and any other result counts as a
                // miss.
                int kod = Dasturga.Sora("holat", null, 4000, out matn);
                Dictionary<string, object> j = kod == 200 ? Dasturga.Json(matn) : null;
                ui.Post(delegate
                {
                    sorayapti = false;
                    // A failed poll keeps the previous holat, so the last known status is shown
                    // until the third miss.
                    if (j != null) { holat = j; javobsiz = 0; }
                    else javobsiz++;
                    Korsat();
                }, null);
            });
        }

        /// <summary>
        /// Cuts to n characters including "...": with n = 63, a 70-character text becomes its first
        /// 60 characters plus "...". n must be at least 3.
        /// </summary>
        private static string Qisqa(string t, int n)
        {
            return t.Length > n ? t.Substring(0, n - 3) + "..." : t;
        }

        private void Korsat()
        {
            bool muammo = true;
            string kalit, matn;
            Dictionary<string, object> printer = JsonReader.GetObject(holat, "printer");
            string nom = JsonReader.Matn(printer, "nom"), eni = JsonReader.Matn(printer, "eni");
            // True before any reply or after three misses; "kutish" is chosen only while there is
            // no reply yet and fewer than three misses, otherwise "dastur".
            bool dastur = holat == null || javobsiz >= 3;

            if (dastur)
            {
                kalit = holat == null && javobsiz < 3 ? "kutish" : "dastur";
                matn = holat == null && javobsiz < 3 ? "chek dasturi so'ralmoqda..." : "chek dasturi javob bermayapti";
                printerQator.Text = "Chek dasturi javob bermayapti";
                holatQator.Text = "Kompyuterni qayta yoqing yoki fleshkadagi tekshir.cmd ni bosing";
                dokonQator.Visible = false;
                oshxonaQator.Visible = false;
            }
            else
            {
                printerQator.Text = "Printer: " + (nom == "" ? "tanlanmagan" : Qisqa(nom, 40)) + (eni == "" ? "" : " (" + eni + ")");

                string xato = JsonReader.Matn(holat, "xato");
                // The order sets priority: a disconnected printer outranks a reported error, which
                // outranks the shop link being down; "ok" needs all three clear, and "yoq" selects
                // the message that Windows no longer lists the printer.
                if (!JsonReader.GetBool(printer, "ulangan"))
                {
                    kalit = "uzildi";
                    matn = "printer o'chiq yoki kabeli uzilgan";
                    holatQator.Text = JsonReader.GetBool(printer, "yoq") ? "Holat: printer Windows'da yo'q. Yangi printerni ulang" : "Holat: printer o'chiq yoki kabeli uzilgan";
                }
                else if (xato != "")
                {
                    kalit = "xato";
                    matn = xato;
                    holatQator.Text = "Holat: " + Qisqa(xato, 70);
                }
                else if (!JsonReader.GetBool(holat, "ulangan"))
                {
                    kalit = "ulanmagan";
                    matn = "do'konga ulanmagan: kassani oching";
                    holatQator.Text = "Holat: do'konga ulanmagan. Kassani shu kompyuterda oching";
                }
                else
                {
                    kalit = "ok";
                    matn = "printer ishlayapti";
                    muammo = false;
                    holatQator.Text = "Holat: printer ishlayapti";
                }

                string dokon = JsonReader.Matn(holat, "dokon");
                dokonQator.Text = "Do'kon: " + Qisqa(dokon, 40);
                dokonQator.Visible = dokon != "";

                List<string> manzillar = new List<string>();
                // One entry per kitchen printer, its "joy" followed by its state; the row is
                // hidden when the list is empty.
                foreach (Dictionary<string, object> sh in JsonReader.Royxat(holat, "oshxona"))
                    manzillar.Add(JsonReader.Matn(sh, "joy") + (JsonReader.GetBool(sh, "ulangan") ? " ishlayapti" : " o'chiq"));
                oshxonaQator.Text = String.Join(", ", manzillar.ToArray());
                oshxonaQator.Visible = manzillar.Count > 0;
            }

            kassa.Enabled = true;
            // The test receipt needs an idle, responding service and a connected printer;
            // switching needs only idle and responding; the cashier item is always enabled.
            sinov.Enabled = !band && !dastur && JsonReader.GetBool(printer, "ulangan");
            almashtir.Enabled = !band && !dastur;

            // Warning icon for every problem except the initial wait.
            belgi.Icon = muammo && kalit != "kutish" ? ogoh : asl;
            // .NET Framework rejects NotifyIcon.Text longer than 63 characters, hence the cut.
            belgi.Text = Qisqa("TORVOTRA: " + matn, 63);

            // Runs on every refresh, failed polls included, so transitions into "dastur" are
            // noticed too.
            Xabarlar(kalit, nom, eni);
        }

        /// <summary>
        /// Shows at most one state balloon per refresh, checked in the order switch, disconnect,
        /// recovery, service lost; the candidate balloon below is decided separately and, when
        /// shown, replaces it.
        /// </summary>
        private void Xabarlar(string kalit, string nom, string eni)
        {
            Dictionary<string, object> alm = JsonReader.GetObject(holat, "almashdi");
            string vaqt = alm == null ? "" : JsonReader.Matn(alm, "vaqt");
            // Announced only when the timestamp changes after an earlier reply; "-" from a
            // reply with no record means a later first record is announced.
            if (vaqt != "" && vaqt != almashdi && almashdi != "")
            {
                Xabar("Yangi chek printeri ulandi", JsonReader.Matn(alm, "nom") + " (" + JsonReader.Matn(alm, "eni") + ") endi kassa printeri. Tekshirish uchun belgini bosib \"Sinov cheki\" ni tanlang.", ToolTipIcon.Info, "");
            }
            else if (oldingiHolat == "ok" && kalit == "uzildi")
            {
                Xabar("Chek printeri uzildi", "Printerni yoqing va kabelini tekshiring. Boshqa chek printerini ulasangiz, dastur uni o'zi topadi.", ToolTipIcon.Warning, "");
            }
            else if ((oldingiHolat == "uzildi" || oldingiHolat == "dastur") && kalit == "ok")
            {
                Xabar("Chek printeri ishlayapti", nom + (eni == "" ? "" : " (" + eni + ")"), ToolTipIcon.Info, "");
            }
            else if (oldingiHolat != "dastur" && kalit == "dastur" && oldingiHolat != "")
            {
                Xabar("Chek dasturi javob bermayapti", "Cheklar chiqmasligi mumkin. Kompyuterni qayta yoqing yoki fleshkadagi tekshir.cmd ni bosing.", ToolTipIcon.Warning, "");
            }

            // "-" marks a reply that held no switch record; refreshes before any reply keep it empty.
            if (holat != null) almashdi = vaqt == "" ? "-" : vaqt;

            List<string> nomlar = new List<string>();
            foreach (Dictionary<string, object> n in JsonReader.Royxat(holat, "nomzodlar")) nomlar.Add(JsonReader.Matn(n, "nom"));
            // The candidate names joined with "|" form a signature; the balloon appears only while
            // the printer is disconnected and the set differs from the last refresh, so the same
            // set is not repeated every 5 s.
            string naqsha = String.Join("|", nomlar.ToArray());
            if (kalit == "uzildi" && nomlar.Count > 0 && naqsha != oldingiNomzodlar)
                Xabar("Boshqa chek printeri topildi", String.Join(", ", nomlar.ToArray()) + ". Kassa printeri qilish uchun shu yerni bosing.", ToolTipIcon.Info, "tanla");
            oldingiNomzodlar = naqsha;

            // The waiting state is not stored, so it never erases the last real state.
            if (kalit != "kutish") oldingiHolat = kalit;
        }

        private void Xabar(string sarlavha, string matn, ToolTipIcon tur, string ish)
        {
            xabarIshi = ish;
            // Shown for 10000 ms, with the text cut to 250 characters.
            belgi.ShowBalloonTip(10000, sarlavha, Qisqa(matn, 250), tur);
        }

        // Kassa oynasi - yopiq bo'lsa yangisi ochiladi, ochiq tursa - shu oyna
        private void KassaniOch()
        {
            // An open window is reused; a new one gets the address current at creation, and
            // closing it sets the update interval back to 15 s.
            if (oyna == null || oyna.IsDisposed)
            {
                oyna = new KassaOynasi(KassaManzili());
                oyna.FormClosed += delegate { yangilanish.Interval = 15000; };
            }
            oyna.Ochil();
        }

        private void Buyruq(string yol, string tana, Action<int, Dictionary<string, object>> keyin)
        {
            // band is set and the menu refreshed first, so the items are greyed out before the
            // request leaves.
            band = true;
            Korsat();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string matn;
                // 90 s timeout; the body is parsed whatever the status, so error replies can
                // supply "xato".
                int kod = Dasturga.Sora(yol, tana, 90000, out matn);
                Dictionary<string, object> j = Dasturga.Json(matn);
                ui.Post(delegate
                {
                    // band is cleared before keyin, so a follow-up Buyruq started inside keyin (as
                    // in Almashtir) is allowed; Sora runs only after keyin returns, including any
                    // modal dialog it shows.
                    band = false;
                    keyin(kod, j);
                    Sora();
                }, null);
            });
        }

        private static string XatoMatni(int kod, Dictionary<string, object> j)
        {
            // Code 0 is treated as no reply; otherwise a "xato" text from the body is preferred,
            // then a generic message with the code.
            if (kod == 0) return "chek dasturi javob bermadi.";
            string x = JsonReader.Matn(j, "xato");
            return x != "" ? x : "chek dasturi xato qaytardi (" + kod + ").";
        }

        private void SinovCheki()
        {
            Buyruq("sinov", "{}", delegate(int kod, Dictionary<string, object> j)
            {
                // Success is reported only for status 200.
                if (kod == 200)
                    Xabar("Sinov cheki chiqdi", "Raqamlar bitta qatorga sig'ishi, pastda shtrix kod chiqishi kerak.", ToolTipIcon.Info, "");
                else
                    Xabar("Sinov cheki chiqmadi", XatoMatni(kod, j), ToolTipIcon.Warning, "");
            });
        }

        private void Almashtir()
        {
            // Needed because a balloon click also reaches here, and that path is not disabled
            // while band is set.
            if (band) return;
            Buyruq("qidir", "{}", delegate(int kod, Dictionary<string, object> j)
            {
                if (kod != 200)
                {
                    MessageBox.Show("Printerlarni qidirib bo'lmadi: " + XatoMatni(kod, j), "TORVOTRA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                List<Dictionary<string, object>> nomzodlar = JsonReader.Royxat(j, "nomzodlar");
                Dictionary<string, object> joriy = JsonReader.GetObject(j, "joriy");
                string nom = JsonReader.Matn(joriy, "nom");
                // With no candidates, the current printer's state is explained instead of opening
                // the dialog.
                if (nomzodlar.Count == 0)
                {
                    string aytish = JsonReader.GetBool(joriy, "ulangan")
                        ? "Kassa printeri: " + nom + ", ishlayapti.\n\nBoshqa chek printeri ulanmagan."
                        : "Kassa printeri (" + nom + ") o'chiq yoki kabeli uzilgan, boshqa chek printeri topilmadi.\n\nYangi printerni USB bilan ulang va yoqing: dastur uni bir daqiqada o'zi topadi.";
                    MessageBox.Show(aytish, "TORVOTRA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (TanlashOynasi tanlash = new TanlashOynasi(nom, JsonReader.GetBool(joriy, "ulangan"), nomzodlar, asl))
                {
                    // Continues only on OK with a selected name.
                    if (tanlash.ShowDialog() != DialogResult.OK || tanlash.Tanlangan == null) return;
                    // The chosen name is encoded with Dasturga.Satr into the body {"nom":...}, and
                    // the balloon shows the printer and eni from the reply.
                    Buyruq("printer", "{\"nom\":" + Dasturga.Satr(tanlash.Tanlangan) + "}", delegate(int k2, Dictionary<string, object> j2)
                    {
                        if (k2 == 200)
                            Xabar("Kassa printeri almashtirildi", JsonReader.Matn(j2, "printer") + " (" + JsonReader.Matn(j2, "eni") + "). Sinov cheki bilan tekshiring.", ToolTipIcon.Info, "");
                        else
                            MessageBox.Show("Printer almashtirilmadi: " + XatoMatni(k2, j2), "TORVOTRA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    });
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The wait is unregistered before its handle is closed, and the icon is hidden
                // before disposal so it leaves the tray at once.
                if (kutish != null) kutish.Unregister(null);
                if (chaqiruv != null) chaqiruv.Dispose();
                if (oyna != null && !oyna.IsDisposed) oyna.Dispose();
                yangilanish.Dispose();
                taymer.Dispose();
                belgi.Visible = false;
                belgi.Dispose();
                menyu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
