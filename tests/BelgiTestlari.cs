using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace TORVOTRA.Tests {
  public class BelgiTestlari {
    [Fact]
    public void ChekDasturiJavobBermasaOgohlantiradi() {
      Yordam.UI(delegate {
        using (Belgi b = new Belgi(false)) {
          NotifyIcon belgi = Yordam.Ol<NotifyIcon>(b, "belgi");
          // Three polls, 5 s apart, find nothing on the port.
          Yordam.Kut(() => belgi.Text == "TORVOTRA: chek dasturi javob bermayapti");
          Assert.Same(Yordam.Ol<Icon>(b, "ogoh"), belgi.Icon);
          Assert.Equal("Chek dasturi javob bermayapti", Yordam.Ol<ToolStripMenuItem>(b, "printerQator").Text);
          Assert.False(Yordam.Ol<ToolStripMenuItem>(b, "sinov").Enabled);
        }
      });
    }
  }
}
