// STAND-IN for iikoFront as the host of the plug-in, playing its part and no more: loads the till's data file (its
// path on the command line), hands the till to plug-ins, creates the plug-in, shows a plug-ins menu with a button
// for each entry the plug-in registered, and disposes the plug-in when the menu closes.
using System.Drawing;
using System.Windows.Forms;
using MobileWaiter.IikoPlugin;
using Resto.Front.Api.StandIn;

namespace ExampleHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var till = Till.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "till.json"));
            till.Install();
            var plugin = new MobileWaiterPlugin();
            try
            {
                Application.Run(new PluginsMenu(till));
            }
            finally
            {
                plugin.Dispose();
            }
        }
    }

    internal sealed class PluginsMenu : Form
    {
        public PluginsMenu(Till till)
        {
            Text = "iikoFront (пример) — плагины";
            ClientSize = new Size(360, 80 + 56 * till.PluginsMenu.Count);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16) };
            foreach (var entry in till.PluginsMenu)
            {
                var button = new Button { Text = entry.Key, Width = 320, Height = 48 };
                button.Click += (_, __) => entry.Value();
                buttons.Controls.Add(button);
            }
            Controls.Add(buttons);
        }
    }
}
