using System;
using System.Threading;
using ElveRix.applications;
using ElveRix.packageProcess;

namespace ElveRix
{
    /// <summary>
    /// The start: opens the three services, sets the operations manager going and shows the user
    /// what only the user is told, then runs until Enter or the end of input.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Start();
            Console.WriteLine("The back end is running. Press Enter to stop.");
            Console.ReadLine();
            ServicesLoader.CloseAll();
            // Returning would make Mono abort the pool threads, which at times crashes it (exit 134).
            Environment.Exit(0);
        }

        public static OperationsManager Start()
        {
            // Each service listener and client session holds a pool thread, and Mono adds threads
            // slowly past one a core: the Strategy Network calls and event dispatches would wait.
            ThreadPool.SetMinThreads(32, 32);
            ServicesLoader.Init();
            OperationsManager manager = new OperationsManager();

            PackageDownloader.Instance.OnDownloadCompleted += delegate
            {
                Console.WriteLine("The strategy package downloads have finished.");
            };
            manager.scheduler.OnUserPromptError += delegate(string caption, string content, string advancedContent)
            {
                Console.WriteLine(caption + ": " + content);
            };
            ApplicationSingleton.Instance.OnShowDashboard += delegate(bool visible)
            {
                Console.WriteLine(visible ? "Showing the dashboard." : "Hiding the dashboard.");
            };
            ApplicationSingleton.Instance.OnShowFreeTrialsEnvNotAllowWarning += delegate(string itemName)
            {
                Console.WriteLine("Free trials are not allowed in this environment: " + itemName);
            };
            ApplicationSingleton.Instance.OnShowFreeTrialEndingWarning += delegate(string itemName)
            {
                Console.WriteLine("Your free trial of " + itemName + " is ending soon.");
            };
            return manager;
        }
    }
}
