using System;
using System.Windows;
using AreaScanScene;

namespace AreaScanViewer
{
    /// <summary>
    /// Hosts AreaScan3D in a window. The one argument is the scan folder, e.g. C:\scans\eye1.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Window window = new Window();
            window.Content = new AreaScan3D { DataPath = args[0] };
            new Application().Run(window);
        }
    }
}
