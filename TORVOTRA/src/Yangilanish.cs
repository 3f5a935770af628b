/*
 * Checks the server for a newer installer and keeps it only when its SHA-256 matches the published
 * value. Yukla first clears leftover installers, then reads a two-line version file and compares
 * the version with this assembly. It then streams the installer into a uniquely named file and
 * hashes it. It returns the path, or null when there is nothing valid to install; download or hash
 * failures delete the partial file and throw.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TORVOTRA {
  internal static class Yangilanish {
    private static readonly string Papka = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "TORVOTRA", "Yangilanish");
    // TORVOTRA_YANGILANISH, when set, replaces the built-in address of the update server.
    private static readonly string Manzil =
      Environment.GetEnvironmentVariable("TORVOTRA_YANGILANISH") ?? "https://yangilanish.example/yuklab/";
    private const int EngKattaPaket = 134217728; // 128 MiB
    private static HttpWebResponse Sora(string fayl) {
      HttpWebRequest so = (HttpWebRequest)WebRequest.Create(Manzil + fayl);
      // Redirects are not followed, so any non-200 response that GetResponse returns, such as a
      // 3xx, is closed and raised as a WebException.
      so.AllowAutoRedirect = false;
      so.Timeout = 15000;
      so.ReadWriteTimeout = 15000;
      so.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      HttpWebResponse j = (HttpWebResponse)so.GetResponse();
      if (j.StatusCode == HttpStatusCode.OK) return j;
      j.Dispose();
      throw new WebException("Yangilanish serveridan kutilmagan javob.");
    }
    public static void Tozala(string fayl) {
      try { File.Delete(fayl); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static string Yukla() {
      if (Directory.Exists(Papka)) {
        foreach (string e in Directory.GetFiles(Papka, "TORVOTRA-setup-*.exe"))
          Tozala(e);
      }
      byte[] bufer = new byte[256];
      int son = 0;
      using (HttpWebResponse javob = Sora("TORVOTRA-versiya.txt"))
      using (Stream oqish = javob.GetResponseStream()) {
        int sh;
        while (son < bufer.Length && (sh = oqish.Read(bufer, son, bufer.Length - son)) != 0) son += sh;
      }
      // A completely full buffer means the file may be longer than expected, so it is rejected.
      if (son == bufer.Length) return null;
      string[] qatorlar = Encoding.ASCII.GetString(bufer, 0, son).Trim().Split(new[] { '\n' });
      Version yangi;
      if (qatorlar.Length != 2 || !Version.TryParse(qatorlar[0].Trim(), out yangi) ||
          yangi.Revision < 0 || yangi <= Assembly.GetExecutingAssembly().GetName().Version)
        return null;
      string sha = qatorlar[1].Trim();
      if (!Regex.IsMatch(sha, @"\A[0-9A-Fa-f]{64}\z")) return null;
      Directory.CreateDirectory(Papka);
      // A fresh GUID name opened with CreateNew never overwrites an existing file.
      string yol = Path.Combine(Papka, "TORVOTRA-setup-" + Guid.NewGuid().ToString("N") + ".exe");
      try {
        using (HttpWebResponse javob = Sora("TORVOTRA-setup.exe"))
        using (Stream manba = javob.GetResponseStream())
        using (FileStream paket = new FileStream(yol, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        using (SHA256 h = SHA256.Create()) {
          byte[] bolak = new byte[65536];
          int sh;
          while ((sh = manba.Read(bolak, 0, bolak.Length)) != 0) {
            // The size is checked before each write, so the file never grows past the limit.
            if (paket.Length + sh > EngKattaPaket)
              throw new InvalidDataException("Paket hajmi chegaradan oshdi.");
            paket.Write(bolak, 0, sh);
          }
          paket.Position = 0;
          string bu = BitConverter.ToString(h.ComputeHash(paket)).Replace("-", "");
          if (!string.Equals(sha, bu, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Paket SHA256 qiymati mos kelmadi.");
        }
      } catch {
        // The using blocks have already closed the file here, so it can be deleted before the
        // exception is rethrown.
        Tozala(yol);
        throw;
      }
      return yol;
    }
  }
}
