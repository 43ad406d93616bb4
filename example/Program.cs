// The start: does SDR#'s part and no more. A window with the stand-in SharpControl, the
// plug-in initialised on it, its panel docked, and Close when the window closes.
using System;
using System.Windows.Forms;
using SDRSharp;
using SDRSharp.OneSeg;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        var control = new SharpControl();
        var plugin = new OneSegPlugin();
        plugin.Initialize(control);
        var form = new Form { Text = plugin.DisplayName, Width = 420, Height = 520 };
        var gui = plugin.Gui;
        gui.Dock = DockStyle.Fill;
        form.Controls.Add(gui);
        form.FormClosed += (sender, e) => plugin.Close();
        Application.Run(form);
    }
}
