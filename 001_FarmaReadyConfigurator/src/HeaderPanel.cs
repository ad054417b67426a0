using System.Drawing;
using System.Windows.Forms;

namespace FarmaReady.Configurator {
internal sealed class HeaderPanel : Panel {
    public HeaderPanel() {
        // The header's labels are white with transparent backgrounds, so the band behind them
        // takes the form's dark ink colour.
        BackColor = Color.FromArgb(45, 41, 37);
    }
}
}
