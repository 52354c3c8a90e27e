/*
 * Registers the app's identity strings, then lets KitProgram.Run create the main window, passing
 * demo mode when --demo is present and the value of the --simulate option.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.WifiAnalyzer
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio WiFi Analyzer", "wifi", "1.0");
            return KitProgram.Run(args, delegate(string[] a)
            {
                return new MainWindow(KitProgram.HasFlag(a, "--demo"), KitProgram.Option(a, "--simulate"));
            });
        }
    }
}
