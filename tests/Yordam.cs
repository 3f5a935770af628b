/*
 * What the tests share: the addresses that Dasturga and Yangilanish read once are set before either
 * is first used, and the update server behind the latter runs for the whole run. UI runs a test on
 * the one UI thread that all tests share, since Mono's WinForms posts every synchronization
 * context's work to the thread that first made one; Kut pumps its messages until a condition holds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORVOTRA.Tests {
  static class Yordam {
    public static readonly int ChekPort = BoshPort();
    public static readonly Sahifa Yangilanish = new Sahifa(BoshPort());
    private static readonly BlockingCollection<Action> ishlar = new BlockingCollection<Action>();

    static Yordam() {
      Environment.SetEnvironmentVariable("TORVOTRA_CHEK_PORT", ChekPort.ToString());
      Environment.SetEnvironmentVariable("TORVOTRA_YANGILANISH", Yangilanish.Manzil + "yuklab/");
      Thread t = new Thread(delegate () { foreach (Action ish in ishlar.GetConsumingEnumerable()) ish(); });
      t.IsBackground = true;
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
    }

    public static int BoshPort() {
      TcpListener t = new TcpListener(IPAddress.Loopback, 0);
      t.Start();
      int p = ((IPEndPoint)t.LocalEndpoint).Port;
      t.Stop();
      return p;
    }

    public static void UI(Action ish) {
      Exception xato = null;
      using (ManualResetEvent tugadi = new ManualResetEvent(false)) {
        ishlar.Add(delegate {
          try { ish(); } catch (Exception ex) { xato = ex; }
          foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
          tugadi.Set();
        });
        tugadi.WaitOne();
      }
      if (xato != null) throw new Exception(xato.Message, xato);
    }

    public static void Kut(Func<bool> shart, int sekund = 20) {
      DateTime oxiri = DateTime.Now.AddSeconds(sekund);
      while (!shart()) {
        Assert.True(DateTime.Now < oxiri, "kutilgan holat kelmadi");
        Application.DoEvents();
        Thread.Sleep(20);
      }
    }

    public static string Papka() {
      string p = Path.Combine(Path.GetTempPath(), "torvotra-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(p);
      return p;
    }

    // Waits for the tray balloon with this title and returns its text.
    public static string Balon(string sarlavha) {
      Form b = null;
      Kut(delegate {
        b = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "BalloonWindow" &&
          (string)f.GetType().GetProperty("Title", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(f) == sarlavha);
        return b != null;
      });
      return b.Text;
    }

    // Answers the next modal window, a message box or a dialog, from inside its own message loop.
    public static void Javob(Action<Form> ish) {
      System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
      t.Tick += delegate {
        Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible);
        if (f == null) return;
        t.Stop();
        ish(f);
      };
      t.Start();
    }

    public static T Ol<T>(object o, string maydon) {
      return (T)o.GetType().GetField(maydon, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }
  }

  // A local web server for the cashier pages and the update files: a path answers with its bytes
  // or redirects, and any other path gets 404.
  sealed class Sahifa : IDisposable {
    // Tests fill these while the listener thread reads them.
    public readonly ConcurrentDictionary<string, byte[]> Fayllar = new ConcurrentDictionary<string, byte[]>();
    public readonly ConcurrentDictionary<string, string> Yonalishlar = new ConcurrentDictionary<string, string>();
    public readonly string Manzil;
    private readonly HttpListener tinglovchi = new HttpListener();

    public Sahifa(int port) {
      Manzil = "http://127.0.0.1:" + port + "/";
      tinglovchi.Prefixes.Add(Manzil);
      tinglovchi.Start();
      new Thread(delegate () {
        while (true) {
          HttpListenerContext c;
          try { c = tinglovchi.GetContext(); } catch (Exception) { return; }
          byte[] b;
          string yol = c.Request.Url.AbsolutePath, boshqa;
          if (Yonalishlar.TryGetValue(yol, out boshqa)) c.Response.Redirect(boshqa);
          else if (Fayllar.TryGetValue(yol, out b)) c.Response.OutputStream.Write(b, 0, b.Length);
          else c.Response.StatusCode = 404;
          c.Response.Close();
        }
      }) { IsBackground = true }.Start();
    }

    public string this[string yol] {
      set { Fayllar[yol] = Encoding.UTF8.GetBytes(value); }
    }

    public void Dispose() {
      tinglovchi.Close();
    }
  }
}
