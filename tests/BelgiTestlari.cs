using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TORVOTRA.Tests {
  public class BelgiTestlari {
    /// <summary>
    /// Reads a private menu item field of Belgi by its field name.
    /// </summary>
    private static ToolStripMenuItem Qator(Belgi b, string nom) {
      return Yordam.Ol<ToolStripMenuItem>(b, nom);
    }

    /// <summary>
    /// No ChekDasturi is started here, so nothing listens on ChekPort.
    /// </summary>
    [Fact]
    public void ChekDasturiJavobBermasaOgohlantiradi() {
      Yordam.UI(delegate {
        using (Belgi b = new Belgi(false)) {
          NotifyIcon belgi = Yordam.Ol<NotifyIcon>(b, "belgi");
          // Three polls, 5 s apart, find nothing on the port.
          Yordam.Kut(() => belgi.Text == "TORVOTRA: chek dasturi javob bermayapti");
          Assert.Same(Yordam.Ol<Icon>(b, "ogoh"), belgi.Icon);
          Assert.Equal("Chek dasturi javob bermayapti", Qator(b, "printerQator").Text);
          Assert.False(Qator(b, "sinov").Enabled);
        }
      });
    }

    // The rows and icon for a connected printer, then its loss, then a new printer.
    [Fact]
    public void HolatMenyudaVaBalonlarda() {
      string papka = Yordam.Papka();
      File.WriteAllText(Path.Combine(papka, "XP-80"), "80\n");
      File.WriteAllText(Path.Combine(papka, "sozlama.txt"), "dokon=Baraka savdo\noshxona=Oshxona\n");
      Yordam.UI(delegate {
        using (new ChekDasturi(papka, Yordam.ChekPort))
        using (Belgi b = new Belgi(false)) {
          NotifyIcon belgi = Yordam.Ol<NotifyIcon>(b, "belgi");
          Yordam.Kut(() => belgi.Text == "TORVOTRA: printer ishlayapti");
          Assert.Equal("Printer: XP-80 (80)", Qator(b, "printerQator").Text);
          Assert.Equal("Do'kon: Baraka savdo", Qator(b, "dokonQator").Text);
          Assert.Equal("Oshxona o'chiq", Qator(b, "oshxonaQator").Text);
          Assert.Same(Yordam.Ol<Icon>(b, "asl"), belgi.Icon);

          // Once the file is gone, the next holat poll reports the printer with ulangan false,
          // which brings the balloon and the warning icon.
          File.Delete(Path.Combine(papka, "XP-80"));
          Yordam.Balon("Chek printeri uzildi");
          Assert.Equal("Holat: printer Windows'da yo'q. Yangi printerni ulang", Qator(b, "holatQator").Text);
          Assert.Same(Yordam.Ol<Icon>(b, "ogoh"), belgi.Icon);

          // POS-58 is neither sozlama.txt, nor a kitchen place, nor the current printer, so it
          // appears among the candidates. The balloon text begins with its name.
          File.WriteAllText(Path.Combine(papka, "POS-58"), "58\n");
          Assert.StartsWith("POS-58.", Yordam.Balon("Boshqa chek printeri topildi"));
          // Clicking that balloon opens the switch dialog.
          Form dialog = null;
          // The handler is registered before the click, so its timer finds the switch dialog once
          // that dialog's modal loop is running.
          Yordam.Javob(f => { dialog = f; f.Close(); });
          // The protected raiser is called by reflection, which sends BalloonTipClicked as a real
          // click on the balloon would.
          typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(belgi, new object[] { EventArgs.Empty });
          Yordam.Kut(() => dialog != null);
          Assert.IsType<TanlashOynasi>(dialog);
        }
      });
    }

    // The receipt reaches the printer's file; a failure's text reaches the balloon.
    [Fact]
    public void SinovCheki() {
      string papka = Yordam.Papka(), printer = Path.Combine(papka, "XP-80");
      File.WriteAllText(printer, "80\n");
      Yordam.UI(delegate {
        using (new ChekDasturi(papka, Yordam.ChekPort))
        using (Belgi b = new Belgi(false)) {
          ToolStripMenuItem sinov = Qator(b, "sinov");
          Yordam.Kut(() => sinov.Enabled);
          sinov.PerformClick();
          Yordam.Balon("Sinov cheki chiqdi");
          Assert.Contains("SINOV CHEKI", File.ReadAllText(printer));

          // The printer goes before the next poll can notice it.
          Yordam.Kut(() => sinov.Enabled);
          File.Delete(printer);
          sinov.PerformClick();
          Assert.Equal("Sinov cheki chiqmadi: kassa printeri ulanmagan", Yordam.Balon("Sinov cheki chiqmadi"));
        }
      });
    }

    // No candidates gives a message; else the dialog's choice becomes the receipt printer.
    [Fact]
    public void PrinterniAlmashtirish() {
      string papka = Yordam.Papka();
      // With XP-80 as the current printer and no other file, the candidate list is empty, which
      // gives the message box instead of the dialog.
      File.WriteAllText(Path.Combine(papka, "XP-80"), "80\n");
      Yordam.UI(delegate {
        using (new ChekDasturi(papka, Yordam.ChekPort))
        using (Belgi b = new Belgi(false)) {
          ToolStripMenuItem almashtir = Qator(b, "almashtir");
          Yordam.Kut(() => almashtir.Enabled);
          string xabar = null;
          Yordam.Javob(f => { xabar = Yordam.Ol<string>(f, "msgbox_text"); f.Close(); });
          almashtir.PerformClick();
          Yordam.Kut(() => xabar != null);
          Assert.Equal("Kassa printeri: XP-80, ishlayapti.\n\nBoshqa chek printeri ulanmagan.", xabar);

          // The candidates come in ordinal order, EPSON-80 then POS-58. Each list row is the name,
          // three spaces and the width in brackets.
          File.WriteAllText(Path.Combine(papka, "EPSON-80"), "80\n");
          File.WriteAllText(Path.Combine(papka, "POS-58"), "58\n");
          Yordam.Javob(f => {
            ListBox royxat = Yordam.Ol<ListBox>(f, "royxat");
            royxat.SelectedIndex = royxat.Items.IndexOf("POS-58   (58)");
            ((Button)((Form)f).AcceptButton).PerformClick();
          });
          Yordam.Kut(() => almashtir.Enabled);
          almashtir.PerformClick();
          // A newer balloon replaces the shown one, and a poll may answer before the switch's own
          // reply, so the menu row shows the switch.
          Yordam.Kut(() => Qator(b, "printerQator").Text == "Printer: POS-58 (58)");
        }
      });
    }
  
    // Korsat's order: a disconnected printer outranks a print error, which outranks the shop link.
    [Fact]
    public void HolatQoidalari() {
      Yordam.UI(delegate {
        using (Belgi b = new Belgi(false)) {
          NotifyIcon belgi = Yordam.Ol<NotifyIcon>(b, "belgi");
          // Shows a holat and tells whether the warning icon is up.
          Func<bool, string, bool, bool> korsat = delegate (bool ulangan, string xato, bool dokon) {
            // Holat is replaced directly with a JSON reply built here. The printer name is 45 P's.
            typeof(Belgi).GetField("holat", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(b, Dasturga.Json(
              "{\"printer\":{\"nom\":\"" + new string('P', 45) + "\",\"ulangan\":" + (ulangan ? "true" : "false") +
              "},\"xato\":\"" + xato + "\",\"ulangan\":" + (dokon ? "true" : "false") + "}"));
            typeof(Belgi).GetMethod("Korsat", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b, null);
            return belgi.Icon == Yordam.Ol<Icon>(b, "ogoh");
          };
          // Disconnected, with a print error and the shop up: the disconnection text wins.
          Assert.True(korsat(false, "qog'oz tugadi", true));
          Assert.Equal("Holat: printer o'chiq yoki kabeli uzilgan", Qator(b, "holatQator").Text);
          // The 45-character name is cut to 37 characters plus "...".
          Assert.Equal("Printer: " + new string('P', 37) + "...", Qator(b, "printerQator").Text);
          // Connected, with an error and no shop link: the error text is shown.
          Assert.True(korsat(true, "qog'oz tugadi", false));
          Assert.Equal("Holat: qog'oz tugadi", Qator(b, "holatQator").Text);
          // Connected, with no error and no shop link: the tray text asks to open the cashier
          // page, and the warning icon stays up.
          Assert.True(korsat(true, "", false));
          Assert.Equal("TORVOTRA: do'konga ulanmagan: kassani oching", belgi.Text);
          // All well: the normal icon returns and the shop row is hidden.
          Assert.False(korsat(true, "", true));
          Assert.False(Qator(b, "dokonQator").Visible);
        }
      });
    }
  }
}
