/*
 * What the tests share: the addresses that Dasturga and Yangilanish read once are set before either
 * is first used, and UI runs a test on a thread of its own with a WinForms message loop pumped by
 * Kut until a condition holds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORVOTRA.Tests {
  static class Yordam {
    public static readonly int ChekPort = BoshPort();

    static Yordam() {
      Environment.SetEnvironmentVariable("TORVOTRA_CHEK_PORT", ChekPort.ToString());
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
      Thread t = new Thread(delegate () {
        try { ish(); } catch (Exception ex) { xato = ex; }
      });
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
      t.Join();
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

    public static T Ol<T>(object o, string maydon) {
      return (T)o.GetType().GetField(maydon, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }
  }
}
