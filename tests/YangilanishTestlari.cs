/*
 * Tests the update check against the shared local server Yordam.Yangilanish. Chiqar publishes a
 * version file and a setup package, and Sha gives the package's hash in the form the version
 * file's second line carries. Every test resets the server to an empty version and zero bytes in
 * finally, so later tests see no update.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TORVOTRA.Tests {
  public class YangilanishTestlari {
    private static readonly string Papka = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORVOTRA", "Yangilanish");

    private static void Chiqar(string versiya, byte[] paket) {
      Yordam.Yangilanish["/yuklab/TORVOTRA-versiya.txt"] = versiya;
      Yordam.Yangilanish.Fayllar["/yuklab/TORVOTRA-setup.exe"] = paket;
    }

    private static string Sha(byte[] b) {
      // BitConverter gives uppercase pairs joined by dashes. Dropping the dashes leaves 64 hex
      // characters.
      using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "");
    }

    // A higher version is downloaded, checked, run with /S and then removed.
    [Fact]
    public void YangilanishOrnatiladi() {
      // The real installer is served as the update, and its true hash goes in the version file.
      byte[] paket = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "torvotra-o-rnat.exe"));
      Chiqar("9.0.0.0\n" + Sha(paket) + "\n", paket);
      string yol = Environment.GetEnvironmentVariable("PATH");
      Environment.SetEnvironmentVariable("PATH", OrnatuvchiTestlari.Stub + ":" + yol);
      try {
        Yordam.UI(delegate {
          using (Belgi b = new Belgi(false)) {
            System.Windows.Forms.Timer taymer = Yordam.Ol<System.Windows.Forms.Timer>(b, "yangilanish");
            // The interval is shortened to 100 ms, so the check runs almost at once instead of
            // waiting for the timer's own interval.
            taymer.Interval = 100;
            Yordam.Balon("TORVOTRA yangilanmoqda");
            // The installer's exit code 0 stops the timer; a message box would keep it waiting.
            Yordam.Kut(() => !taymer.Enabled && !Yordam.Ol<bool>(b, "yangilanishTekshirilmoqda"), 60);
            Assert.Empty(Directory.GetFiles(Papka, "TORVOTRA-setup-*.exe"));
          }
        });
      } finally {
        Environment.SetEnvironmentVariable("PATH", yol);
        Chiqar("", new byte[0]);
      }
    }

    // The rules Yukla rests on: what is no update, and a download that doesn't match its hash.
    [Fact]
    public void YuklaQoidalari() {
      byte[] paket = Encoding.ASCII.GetBytes("paket");
      string sha = Sha(paket);
      try {
        // The three-part 9.0.0 gives null here, as do the other two versions.
        foreach (string versiya in new[] { "1.0.0.0", "0.9.9.9", "9.0.0" }) {
          Chiqar(versiya + "\n" + sha, paket);
          Assert.Null(TORVOTRA.Yangilanish.Yukla());
        }
        // The right hash followed by 256 spaces is also refused with null.
        Chiqar("9.0.0.0\n" + sha + new string(' ', 256), paket);
        Assert.Null(TORVOTRA.Yangilanish.Yukla());

        // A 64-character hash other than the package's one throws InvalidDataException, and no
        // downloaded setup file is left behind.
        Chiqar("9.0.0.0\n" + new string('0', 64), paket);
        Assert.Throws<InvalidDataException>(() => TORVOTRA.Yangilanish.Yukla());
        Assert.Empty(Directory.GetFiles(Papka, "TORVOTRA-setup-*.exe"));
      } finally {
        Chiqar("", new byte[0]);
      }
    }
  }
}
