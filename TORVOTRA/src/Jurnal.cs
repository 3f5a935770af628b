/*
 * The tray app's log: each line gets a timestamp and is appended to jurnal.txt under
 * LocalApplicationData\TORVOTRA. A failed write is ignored, so logging never stops the app.
 */
using System;
using System.IO;

namespace TORVOTRA {
  internal static class Jurnal {
    private static readonly string Fayl = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORVOTRA", "jurnal.txt");

    public static void Yoz(string matn) {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(Fayl));
        File.AppendAllText(Fayl, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + matn + Environment.NewLine);
      } catch (Exception) { }
    }
  }
}
