/*
 * Lets staff pick the receipt printer from a list. Each candidate dictionary supplies a name and
 * an optional width label, which the list box shows together. The chosen bare name is left in
 * Tanlangan. The caller reads Tanlangan after the dialog closes with OK, and it stays null when
 * the dialog is cancelled.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TORVOTRA {
  internal sealed class TanlashOynasi : Form {
    private readonly ListBox royxat = new ListBox();
    /// <summary>
    /// Holds the names in the same order as the list box items, so a selected row index maps back
    /// to the name without the width suffix.
    /// </summary>
    private readonly List<string> nomlar = new List<string>();
    public string Tanlangan;

    public TanlashOynasi(string joriy, bool joriyUlangan,
                         List<Dictionary<string, object>> nomzodlar, Icon ikon) {
      Text = "TORVOTRA: kassa printerini tanlash";
      Icon = ikon;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowInTaskbar = true;
      TopMost = true;
      StartPosition = FormStartPosition.CenterScreen;
      AutoScaleMode = AutoScaleMode.Font;
      Font = SystemFonts.MessageBoxFont;
      ClientSize = new Size(460, 290);

      Label izoh = new Label();
      izoh.AutoSize = false;
      izoh.Location = new Point(14, 12);
      izoh.Size = new Size(432, 54);
      // An empty current name is shown as "yo'q"; the connected flag only changes the status
      // wording.
      izoh.Text = "Hozirgi kassa printeri: " +
                  (joriy == "" ? "yo'q" : joriy) +
                  (joriyUlangan ? " (ishlayapti)" : " (o'chiq yoki uzilgan)") +
                  ".\nCheklar qaysi printerdan chiqsin? Tanlang va \"Kassa printeri" +
                  " qilish\" ni bosing.";
      royxat.Location = new Point(14, 72);
      royxat.Size = new Size(432, 160);
      royxat.IntegralHeight = false;
      foreach (Dictionary<string, object> t in nomzodlar) {
        string nom = JsonReader.Matn(t, "nom");
        string eni = JsonReader.Matn(t, "eni");
        nomlar.Add(nom);
        // A candidate with nom "P1" and eni "80" shows as "P1   (80)", and one with an empty eni
        // shows as just "P1".
        royxat.Items.Add(nom + (eni == "" ? "" : "   (" + eni + ")"));
      }
      if (royxat.Items.Count > 0) royxat.SelectedIndex = 0;

      Button tanla = new Button();
      tanla.Text = "Kassa printeri qilish";
      tanla.Location = new Point(196, 244);
      tanla.Size = new Size(150, 32);
      tanla.DialogResult = DialogResult.OK;
      // The button's own DialogResult closes the form. Resetting it to None when no row is
      // selected, as with an empty list, keeps the dialog open.
      tanla.Click += delegate {
        if (royxat.SelectedIndex < 0) { DialogResult = DialogResult.None; return; }
        Tanlangan = nomlar[royxat.SelectedIndex];
      };

      Button bekor = new Button();
      bekor.Text = "Bekor qilish";
      bekor.Location = new Point(352, 244);
      bekor.Size = new Size(94, 32);
      bekor.DialogResult = DialogResult.Cancel;

      // Double-clicking a row accepts it directly, without pressing the button.
      royxat.DoubleClick += delegate {
        if (royxat.SelectedIndex < 0) return;
        Tanlangan = nomlar[royxat.SelectedIndex];
        DialogResult = DialogResult.OK;
      };

      Controls.AddRange(new Control[] { izoh, royxat, tanla, bekor });
      AcceptButton = tanla;
      CancelButton = bekor;
    }
  }
}
