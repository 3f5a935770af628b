/*
 * Shows the web cash register in a WebView2 control that is set up only after the window is shown.
 * Every page stays on the start address's site, and other links go to the system shell. Bizniki
 * decides what counts as the same site, and navigation, new-window and permission requests all go
 * through it. Load failures replace the view with a message label, and network errors also get a
 * retry button that reloads the last own-site address. Chaqir lets another process wake a running
 * window through a named event.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TORVOTRA {
  internal sealed class KassaOynasi : Form {
    public const string CHAQIRUV = "Local\\TorvotraKassaOch";
    private readonly WebView2 web = new WebView2();
    private readonly Label xato = new Label();
    private readonly Button qayta = new Button();
    private readonly Uri bosh;
    /// <summary>
    /// Last own-site address that started loading, used by the retry button; it is null until the
    /// first navigation starts.
    /// </summary>
    private string oxirgiManzil;

    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr qiymat);
    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
    private static extern bool SetProcessDPIAware();

    public static void Chaqir() {
      EventWaitHandle signal;
      // Returns without doing anything when no process has created the event, so calling it with
      // no window running is harmless.
      if (!EventWaitHandle.TryOpenExisting(CHAQIRUV, out signal)) return;
      using (signal) signal.Set();
    }

    /// <summary>
    /// Must run before any window is created to take effect. If the per-monitor call is missing or
    /// returns false, it falls back to the older system-wide DPI call.
    /// </summary>
    public static void EkranniSozla() {
      // -4: har bir monitor uchun alohida DPI (v2).
      try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; }
      catch (EntryPointNotFoundException) { }
      try { SetProcessDPIAware(); }
      catch (EntryPointNotFoundException) { }
    }

    public KassaOynasi(string manzil) {
      bosh = new Uri(manzil);
      Text = "TORVOTRA kassa";
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
      catch (Exception) { }
      BackColor = Color.White;
      StartPosition = FormStartPosition.CenterScreen;
      Size = new Size(1280, 800);
      MinimumSize = new Size(800, 560);
      WindowState = FormWindowState.Maximized;

      xato.Dock = DockStyle.Fill;
      xato.TextAlign = ContentAlignment.MiddleCenter;
      xato.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12f);
      xato.Padding = new Padding(40);
      xato.Visible = false;

      qayta.Text = "Qayta urinish";
      qayta.Dock = DockStyle.Bottom;
      qayta.Height = 44;
      qayta.Visible = false;
      qayta.Click += delegate {
        qayta.Visible = false;
        xato.Visible = false;
        web.Visible = true;
        // Falls back to the start page when no own-site address has been recorded yet.
        web.CoreWebView2.Navigate(oxirgiManzil ?? bosh.AbsoluteUri);
      };

      web.Dock = DockStyle.Fill;
      Controls.Add(web);
      Controls.Add(xato);
      Controls.Add(qayta);
      // Starting on Shown lets the window appear before the asynchronous WebView2 setup finishes.
      Shown += delegate { Boshla(); };
    }

    public void Ochil() {
      if (!Visible) Show();
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
      Activate();
      BringToFront();
    }

    private async void Boshla() {
      try {
        string pap = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "TORVOTRA", "WebView2");
        CoreWebView2Environment muhit = await CoreWebView2Environment.CreateAsync(null, pap);
        await web.EnsureCoreWebView2Async(muhit);
      } catch (Exception ex) {
        // On any setup failure the handlers below are never attached, and only the message stays
        // on screen.
        Xato("Kassa oynasi ochilmadi: Windows'dagi WebView2 komponenti topilmadi yoki ishlamadi." +
             "\n\nWindows Update'ni yoqib kompyuterni yangilang, keyin ish stolidagi " +
             "\"TORVOTRA kassa\" ni qayta bosing." +
             "\n\n(" + ex.Message + ")");
        return;
      }
      CoreWebView2 c = web.CoreWebView2;
      c.Settings.AreDevToolsEnabled = false;
      c.Settings.IsStatusBarEnabled = false;
      c.Settings.IsGeneralAutofillEnabled = false;
      c.Settings.IsPasswordAutosaveEnabled = false;
      c.Settings.UserAgent = c.Settings.UserAgent + " TORVOTRA-kassa/1";
      c.NavigationStarting += Yonalish;
      c.NavigationCompleted += Tayyor;
      c.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
        // Marking the request handled stops a popup window; own-site targets load in this view
        // instead.
        e.Handled = true;
        if (Bizniki(e.Uri)) c.Navigate(e.Uri); else Tashqariga(e.Uri);
      };
      c.PermissionRequested += Ruxsat;
      c.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e) {
        Jurnal.Yoz("Kassa oynasining WebView2 jarayoni to'xtadi: " + e.ProcessFailedKind);
        // A dead browser process can't be reloaded from here, so only a message is shown, without
        // the retry button. Other failure kinds just reload the page.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) Xato(
          "Kassa oynasi to'xtadi. Ish stolidagi \"TORVOTRA kassa\" ni qayta bosing.");
        else c.Reload();
      };
      c.Navigate(bosh.AbsoluteUri);
    }

    private void Xato(string matn) {
      qayta.Visible = false;
      web.Visible = false;
      xato.Text = matn;
      xato.Visible = true;
      xato.BringToFront();
    }
    private void Yonalish(object s, CoreWebView2NavigationStartingEventArgs e) {
      if (Bizniki(e.Uri)) {
        // about:blank is allowed but not remembered, so a retry never lands on a blank page.
        if (e.Uri != "about:blank") oxirgiManzil = e.Uri;
      }
      else { e.Cancel = true; Tashqariga(e.Uri); }
    }
    private static string Xost(string h) {
      h = h.ToLowerInvariant();
      return h.StartsWith("www.") ? h.Substring(4) : h;
    }
    private bool Bizniki(string manzil) {
      if (manzil == "about:blank") return true;
      Uri u;
      return Uri.TryCreate(manzil, UriKind.Absolute, out u) &&
             u.Scheme == bosh.Scheme && u.Port == bosh.Port &&
             Xost(u.Host) == Xost(bosh.Host);
    }
    private static void Tashqariga(string manzil) {
      Uri u;
      if (!Uri.TryCreate(manzil, UriKind.Absolute, out u)) return;
      string sxema = u.Scheme.ToLowerInvariant();
      // Any other scheme, or an address that is not absolute, is dropped silently, and errors from
      // starting it are swallowed.
      if (sxema != "https" && sxema != "http" && sxema != "mailto" && sxema != "tel" && sxema != "tg") return;
      try { Process.Start(u.AbsoluteUri); }
      catch (Exception) { }
    }
    private void Tayyor(object s, CoreWebView2NavigationCompletedEventArgs e) {
      // Cancelled loads, including those Yonalish cancels, are not treated as failures.
      if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
      Xato("Kassa sahifasi yuklanmadi. Internet aloqasini tekshiring va qayta urinib ko'ring." +
           "\n\n" + bosh.Host + " (" + e.WebErrorStatus + ")");
      // Xato hides the retry button, so it is shown again only here, after the message is set.
      qayta.Visible = true;
      qayta.BringToFront();
    }
    private void Ruxsat(object s, CoreWebView2PermissionRequestedEventArgs e) {
      e.State = Bizniki(e.Uri) ? CoreWebView2PermissionState.Allow :
                                 CoreWebView2PermissionState.Deny;
    }

    protected override void Dispose(bool disposing) {
      if (disposing) web.Dispose();
      base.Dispose(disposing);
    }
  }
}
