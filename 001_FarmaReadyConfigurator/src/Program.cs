/*
 * Runs the configuration form as the main window of an STA WinForms message loop.
 */
using System;
using System.Windows.Forms;

namespace FarmaReady.Configurator {
internal static class Program {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.Run(new ConfigurationForm());
    }
}
}
