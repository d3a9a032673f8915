using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using LorroFen.Plugins;

namespace LorroFen.Example
{
    /// <summary>
    /// The start: plays the host's part and no more. It opens a scene file of the host stand-in as
    /// the active document, then creates the plug-in class the host would and calls it:
    ///   job     &lt;scene&gt; --job=&lt;job.json&gt;   BcfExportJobPlugin.Execute, exits with its code;
    ///   watch   &lt;scene&gt;                     BcfJobWatcherPlugin.OnLoaded, then the dispatcher runs until
    ///                                     the file in LORROFEN_BCF_EXITCODE_FILE is written (60 s at most);
    ///   command &lt;scene&gt; &lt;id&gt;                LorroFenCommandHandler.ExecuteCommand(id).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe job|watch|command <scene.json> [arguments]");
                return 64;
            }

            Application.ActiveDocument.OpenFile(args[1]);
            string[] rest = args.Skip(2).ToArray();

            switch (args[0])
            {
                case "job":
                    return new BcfExportJobPlugin().Execute(rest);
                case "watch":
                    return Watch();
                case "command":
                    return new LorroFenCommandHandler().ExecuteCommand(rest.FirstOrDefault() ?? "");
                default:
                    Console.Error.WriteLine("unknown mode: " + args[0]);
                    return 64;
            }
        }

        private static int Watch()
        {
            string file = Environment.GetEnvironmentVariable(BcfJobWatcherPlugin.ExitCodeFile);
            var watcher = new BcfJobWatcherPlugin();
            watcher.OnLoaded();

            DateTime deadline = DateTime.Now.AddSeconds(60);
            var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            poll.Tick += (_, __) =>
            {
                if (File.Exists(file) || DateTime.Now > deadline)
                    Dispatcher.CurrentDispatcher.InvokeShutdown();
            };
            poll.Start();
            Dispatcher.Run();
            watcher.OnUnloading();

            return File.Exists(file) ? int.Parse(File.ReadAllText(file).Trim()) : 1;
        }
    }
}
