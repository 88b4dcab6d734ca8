using System;
using System.IO;

namespace MobileWaiter.IikoPlugin
{
    /// <summary>
    /// Where the plug-in keeps its files: settings, the paired phones, the closed-order journal.
    /// </summary>
    internal static class PluginConfig
    {
        public static string Folder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaveNix");
    }
}
