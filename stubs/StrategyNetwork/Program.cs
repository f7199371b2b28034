// STAND-IN: runs the Strategy Network stand-in (StrategyNetworkServer) as a program of its own,
// serving packages from the folder given as the first argument (default: Packages beside it).
using System;
using System.IO;

namespace StrategyNetwork
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string packages = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
            StrategyNetworkServer server = new StrategyNetworkServer(Path.GetFullPath(packages));
            server.Open();
            Console.WriteLine("Strategy Network stand-in is serving packages from " + packages + ". Press Enter to stop.");
            Console.ReadLine();
            server.Close();
        }
    }
}
