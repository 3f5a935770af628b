using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace TORVOTRA.Tests {
  public class OrnatuvchiTestlari {
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string Stub = Path.Combine(Bin, "stub");

    // The PowerShell stand-in under the name Mono looks for on PATH, and MoveFileEx for LD_PRELOAD.
    static OrnatuvchiTestlari() {
      // The stubs folder is found four levels above the test binaries.
      string stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
      Directory.CreateDirectory(Path.Combine(Stub, "WindowsPowerShell/v1.0"));
      // Both separator spellings of the path get a copy, and an existing copy is overwritten.
      foreach (string nom in new[] { "WindowsPowerShell\\v1.0\\powershell.exe", "WindowsPowerShell/v1.0/powershell.exe" })
        File.Copy(Path.Combine(stubs, "powershell/powershell"), Path.Combine(Stub, nom), true);
      string chiqish;
      // If gcc is missing or the build fails, the static constructor throws, and every test in the
      // class fails.
      Assert.Equal(0, Bajar("gcc", "-shared -fPIC -o \"" + Stub + "/kernel32.so\" \"" + stubs + "/kernel32/kernel32.c\"", out chiqish));
    }

    private static int Bajar(string dastur, string argumentlar, out string chiqish) {
      ProcessStartInfo i = new ProcessStartInfo(dastur, argumentlar) {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      // The PATH uses the colon separator of a Unix environment.
      i.EnvironmentVariables["PATH"] = Stub + ":" + Environment.GetEnvironmentVariable("PATH");
      i.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Stub, "kernel32.so");
      using (Process p = Process.Start(i)) {
        // Stderr is drained asynchronously while stdout is read to its end, so a full pipe can't
        // stall the child. Stderr's text is appended after all of stdout, not interleaved with it.
        string xato = p.StandardError.ReadToEndAsync().Result;
        chiqish = p.StandardOutput.ReadToEnd() + xato;
        p.WaitForExit();
        return p.ExitCode;
      }
    }

    private static int Ornatuvchi(string argumentlar, out string chiqish) {
      return Bajar("mono", "\"" + Path.Combine(Bin, "torvotra-o-rnat.exe") + "\" " + argumentlar, out chiqish);
    }

    // The package goes to a fresh folder, ornatish.ps1 gets the version, the folder is removed.
    [Fact]
    public void Ornatish() {
      string chiqish;
      Assert.Equal(0, Ornatuvchi("/S", out chiqish));
      string versiya = typeof(Belgi).Assembly.GetName().Version.ToString();
      Match m = Regex.Match(chiqish, "-File (\\S+)/ornatish\\.ps1 -Paket -PaketVersiya " + Regex.Escape(versiya) + "\n");
      Assert.True(m.Success, chiqish);
      Assert.Contains("\nTORVOTRA.exe\n", chiqish);
      Assert.Contains("\nversiya.txt\n", chiqish);
      Assert.False(Directory.Exists(m.Groups[1].Value));
    }

    // The uninstaller runs ochirish.ps1 quietly, the uninstall entry goes, the exe and its folder go at restart.
    [Fact]
    public void Ochirish() {
      const string royxat = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TORVOTRA";
      // The uninstall entry is created first so the test can show that the uninstaller removes it.
      using (RegistryKey k = Registry.LocalMachine.CreateSubKey(royxat)) k.SetValue("DisplayName", "TORVOTRA");
      string chiqish, exe = Path.Combine(Bin, "torvotra-o-rnat.exe");
      Assert.Equal(0, Ornatuvchi("/uninstall /S", out chiqish));
      Assert.Matches("-File \\S+/ochirish\\.ps1 -Sukut\nochirish\\.ps1\numumiy\\.ps1\n", chiqish);
      Assert.Null(Registry.LocalMachine.OpenSubKey(royxat));
      Assert.Contains("MoveFileEx: " + exe + " -> (null) (4)\n", chiqish);
      Assert.Contains("MoveFileEx: " + Path.GetDirectoryName(exe) + " -> (null) (4)\n", chiqish);
    }
  }
}
