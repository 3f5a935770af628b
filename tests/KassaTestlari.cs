using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace TORVOTRA.Tests {
  public class KassaTestlari {
    // Runs the tray app with a receipt service whose holat names a local shop server.
    private static void Dokon(Action<Belgi, Sahifa> ish) {
      int port = Yordam.BoshPort();
      string papka = Yordam.Papka();
      File.WriteAllText(Path.Combine(papka, "sozlama.txt"), "server=http://127.0.0.1:" + port + "/\n");
      Yordam.UI(delegate {
        using (Sahifa sahifa = new Sahifa(port))
        using (new ChekDasturi(papka, Yordam.ChekPort))
        using (Belgi b = new Belgi(false)) {
          sahifa["/panel/kassa"] = "Kassa sahifasi";
          Yordam.Kut(() => Yordam.Ol<object>(b, "holat") != null);
          ish(b, sahifa);
        }
      });
    }

    // The menu opens holat's server + /panel/kassa and keeps the window on that site.
    [Fact]
    public void KassaOynasiOzSaytida() {
      // Only an https address is taken from kassa-manzil.txt.
      string fayl = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "kassa-manzil.txt");
      File.WriteAllText(fayl, "http://127.0.0.2/panel/kassa");
      try {
        Dokon(delegate (Belgi b, Sahifa sahifa) {
          Yordam.Ol<ToolStripMenuItem>(b, "kassa").PerformClick();
          KassaOynasi oyna = Yordam.Ol<KassaOynasi>(b, "oyna");
          WebView2 web = Yordam.Ol<WebView2>(oyna, "web");
          Label xato = Yordam.Ol<Label>(oyna, "xato");
          Button qayta = Yordam.Ol<Button>(oyna, "qayta");
          Yordam.Kut(() => web.Controls[0].Text == "Kassa sahifasi");
          int tugadi = 0;
          web.CoreWebView2.NavigationCompleted += delegate { tugadi++; };

          // A redirect to another site is cancelled and handed to the system.
          sahifa.Yonalishlar["/panel/chiqish"] = "http://localhost:" + new Uri(sahifa.Manzil).Port + "/";
          web.CoreWebView2.Navigate(sahifa.Manzil + "panel/chiqish");
          Yordam.Kut(() => tugadi == 1);
          Assert.Equal("Kassa sahifasi", web.Controls[0].Text);
          Assert.False(xato.Visible);

          // An unreachable page gives the message and the button, which loads the page later.
          sahifa.Dispose();
          web.CoreWebView2.Navigate(sahifa.Manzil + "panel/kassa");
          Yordam.Kut(() => qayta.Visible);
          Assert.StartsWith("Kassa sahifasi yuklanmadi.", xato.Text);
          using (Sahifa yana = new Sahifa(new Uri(sahifa.Manzil).Port)) {
            yana["/panel/kassa"] = "Kassa sahifasi yana";
            qayta.PerformClick();
            Yordam.Kut(() => web.Controls[0].Text == "Kassa sahifasi yana");
            Assert.False(xato.Visible);
          }
        });
      } finally {
        File.Delete(fayl);
      }
    }

    // Within one process: a later launch's call wakes the running tray app.
    [Fact]
    public void ChaqiruvKassaniOchadi() {
      Dokon(delegate (Belgi b, Sahifa sahifa) {
        KassaOynasi.Chaqir();
        Yordam.Kut(() => Yordam.Ol<KassaOynasi>(b, "oyna") != null);
        WebView2 web = Yordam.Ol<WebView2>(Yordam.Ol<KassaOynasi>(b, "oyna"), "web");
        Yordam.Kut(() => web.Controls[0].Text == "Kassa sahifasi");
      });
    }
  
    // Bizniki: the same scheme, port and host, with or without "www.", is the cashier's own site.
    [Fact]
    public void OzSaytQoidasi() {
      Yordam.UI(delegate {
        using (KassaOynasi oyna = new KassaOynasi("https://dokon.uz/panel/kassa")) {
          MethodInfo bizniki = typeof(KassaOynasi).GetMethod("Bizniki", BindingFlags.Instance | BindingFlags.NonPublic);
          Func<string, bool> sina = m => (bool)bizniki.Invoke(oyna, new object[] { m });
          Assert.True(sina("https://WWW.Dokon.uz/savdo"));
          Assert.True(sina("about:blank"));
          Assert.False(sina("http://dokon.uz/panel/kassa"));
          Assert.False(sina("https://dokon.uz:8443/panel/kassa"));
          Assert.False(sina("https://boshqa.uz/dokon.uz"));
          Assert.False(sina("panel/kassa"));
        }
      });
    }
  }
}
