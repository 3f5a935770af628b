/*
 * Stand-in for the receipt service ("chek dasturi"), a separate program that is not in this
 * repository. It answers http://127.0.0.1:<TORVOTRA_CHEK_PORT, else 47810>/ilova/ with only what the
 * tray app reads. Printers are files in the folder given at start: a file is a receipt printer named
 * like the file, its first line is the paper width, it is connected while the file exists, and
 * printing appends the receipt to it. sozlama.txt in that folder holds the shop (dokon=name; the
 * shop link is up while it is set), the shop's server (server=address) and the kitchen printers
 * (oshxona=place, place), which are files named like their place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TORVOTRA {
  public sealed class ChekDasturi : IDisposable {
    private const string SOZLAMA = "sozlama.txt";
    private readonly string papka;
    private readonly HttpListener tinglovchi = new HttpListener();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private string joriy, joriyEni = "", xato = "";
    private Dictionary<string, object> almashdi;

    public static int Main(string[] args) {
      if (args.Length != 1 || !Directory.Exists(args[0])) {
        Console.Error.WriteLine("Ishlatish: chek-dasturi.exe <printerlar papkasi>");
        return 2;
      }
      // The tray app's port rule (Dasturga.Port).
      int p;
      int port = int.TryParse(Environment.GetEnvironmentVariable("TORVOTRA_CHEK_PORT"), out p)
                 && p > 1024 && p < 65536 ? p : 47810;
      using (new ChekDasturi(args[0], port)) {
        Console.WriteLine("Chek dasturi: http://127.0.0.1:" + port + "/ilova/, printerlar: " + args[0]);
        Thread.Sleep(Timeout.Infinite);
      }
      return 0;
    }

    public ChekDasturi(string papka, int port) {
      this.papka = papka;
      joriy = Printerlar().FirstOrDefault() ?? "";
      tinglovchi.Prefixes.Add("http://127.0.0.1:" + port + "/ilova/");
      tinglovchi.Start();
      new Thread(Tingla) { IsBackground = true }.Start();
    }

    public void Dispose() {
      tinglovchi.Close();
    }

    private void Tingla() {
      while (true) {
        HttpListenerContext c;
        try { c = tinglovchi.GetContext(); } catch (Exception) { return; }
        string tana;
        using (StreamReader o = new StreamReader(c.Request.InputStream, Encoding.UTF8)) tana = o.ReadToEnd();
        int kod = 200;
        object javob;
        lock (this) javob = Javob(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath, tana, ref kod);
        byte[] b = Encoding.UTF8.GetBytes(json.Serialize(javob));
        c.Response.StatusCode = kod;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
      }
    }

    private object Javob(string sorov, string tana, ref int kod) {
      bool ulangan = joriy != "" && File.Exists(Yol(joriy));
      if (ulangan) joriyEni = Eni(joriy);
      switch (sorov) {
        case "GET /ilova/holat":
          Dictionary<string, string> s = Sozlama();
          return new Dictionary<string, object> {
            { "printer", new Dictionary<string, object> {
                { "nom", joriy }, { "eni", joriyEni }, { "ulangan", ulangan }, { "yoq", !ulangan } } },
            { "xato", xato },
            { "ulangan", s["dokon"] != "" },
            { "dokon", s["dokon"] },
            { "server", s["server"] },
            { "oshxona", Oshxona(s).Select(joy => new Dictionary<string, object> {
                { "joy", joy }, { "ulangan", File.Exists(Yol(joy)) } }).ToArray() },
            { "almashdi", almashdi },
            { "nomzodlar", Nomzodlar() }
          };
        case "POST /ilova/qidir":
          return new Dictionary<string, object> {
            { "joriy", new Dictionary<string, object> { { "nom", joriy }, { "ulangan", ulangan } } },
            { "nomzodlar", Nomzodlar() }
          };
        case "POST /ilova/printer":
          string nom = Convert.ToString(Qiymat(tana, "nom"));
          if (!Printerlar().Contains(nom)) {
            kod = 404;
            return Xato("Bunday printer yo'q: " + nom);
          }
          joriy = nom;
          joriyEni = Eni(nom);
          xato = "";
          almashdi = new Dictionary<string, object> {
            { "vaqt", DateTime.Now.ToString("o") }, { "nom", joriy }, { "eni", joriyEni } };
          return new Dictionary<string, object> { { "printer", joriy }, { "eni", joriyEni } };
        case "POST /ilova/sinov":
          try {
            if (!ulangan) throw new IOException("kassa printeri ulanmagan");
            File.AppendAllText(Yol(joriy), "\n   SINOV CHEKI\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
              "\n" + joriy + " (" + joriyEni + ")\n1234567890\n|| ||| | || |||\n");
            xato = "";
            return new Dictionary<string, object>();
          } catch (Exception ex) {
            kod = 500;
            xato = "Sinov cheki chiqmadi: " + ex.Message;
            return Xato(xato);
          }
        default:
          kod = 404;
          return Xato("Noma'lum so'rov: " + sorov);
      }
    }

    private static Dictionary<string, object> Xato(string matn) {
      return new Dictionary<string, object> { { "xato", matn } };
    }

    private object Qiymat(string tana, string kalit) {
      Dictionary<string, object> d = null;
      try { d = json.DeserializeObject(tana) as Dictionary<string, object>; } catch (Exception) { }
      object v = null;
      if (d != null) d.TryGetValue(kalit, out v);
      return v;
    }

    private string Yol(string nom) {
      return Path.Combine(papka, nom);
    }

    private string Eni(string nom) {
      try { return (File.ReadLines(Yol(nom)).FirstOrDefault() ?? "").Trim(); }
      catch (IOException) { return ""; }
    }

    private Dictionary<string, string> Sozlama() {
      Dictionary<string, string> s = new Dictionary<string, string> { { "dokon", "" }, { "server", "" }, { "oshxona", "" } };
      string fayl = Yol(SOZLAMA);
      if (File.Exists(fayl))
        foreach (string q in File.ReadAllLines(fayl)) {
          int t = q.IndexOf('=');
          if (t > 0) s[q.Substring(0, t).Trim()] = q.Substring(t + 1).Trim();
        }
      return s;
    }

    private static IEnumerable<string> Oshxona(Dictionary<string, string> s) {
      return s["oshxona"].Split(',').Select(j => j.Trim()).Where(j => j != "");
    }

    // Receipt printers: the folder's files but the settings and the kitchen printers.
    private List<string> Printerlar() {
      List<string> oshxona = Oshxona(Sozlama()).ToList();
      return Directory.GetFiles(papka).Select(Path.GetFileName)
        .Where(n => n != SOZLAMA && !oshxona.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    private object[] Nomzodlar() {
      return Printerlar().Where(n => n != joriy)
        .Select(n => (object)new Dictionary<string, object> { { "nom", n }, { "eni", Eni(n) } }).ToArray();
    }
  }
}
