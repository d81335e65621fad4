// Stand-in for IIS and the LabWebPortalCore portal app, which cannot run here. It is up while
// web.config stands beside its DLL and exits once that file is gone, as IIS stops an app whose
// web.config is renamed.
using System;
using System.IO;
using System.Threading;

namespace LabWebPortalCore
{
    class Program
    {
        static void Main(string[] args)
        {
            string configFile = Path.Combine(AppContext.BaseDirectory, "web.config");
            Console.WriteLine("Up: " + configFile);
            while (File.Exists(configFile))
            {
                Thread.Sleep(250);
            }
            Console.WriteLine("Stopped: web.config is gone");
        }
    }
}
