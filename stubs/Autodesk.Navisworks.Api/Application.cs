// Stand-in of the CAD host's API (Navisworks): the application, its window, plug-in records,
// progress and the built-in command runner, only the members the plug-in uses. Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        /// <summary>Always there; the start program fills it with Document.OpenFile.</summary>
        public static Document ActiveDocument { get; } = new Document();

        public static ApplicationGui Gui { get; } = new ApplicationGui();

        public static ApplicationPlugins Plugins { get; } = new ApplicationPlugins();

        public static Progress BeginProgress(string title, string message) => new Progress();

        public static void EndProgress()
        {
        }
    }

    public class ApplicationGui
    {
        public MainWindow MainWindow { get; } = new MainWindow();
    }

    /// <summary>The host's window; the stand-in has none, so its handle is zero.</summary>
    public class MainWindow
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    /// <summary>A progress bar that is never cancelled.</summary>
    public class Progress
    {
        public bool IsCanceled => false;

        public bool Update(double fraction) => !IsCanceled;
    }
}

namespace Autodesk.Navisworks.Api.Plugins
{
    public class ApplicationPlugins
    {
        private readonly Dictionary<string, PluginRecord> _records = new Dictionary<string, PluginRecord>();

        /// <summary>
        /// The record of the dock pane whose [Plugin] attribute gives "name.developer id", from the
        /// loaded assemblies; null when there is none.
        /// </summary>
        public PluginRecord FindPlugin(string id)
        {
            if (!_records.TryGetValue(id, out PluginRecord record))
            {
                Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes).FirstOrDefault(t =>
                    typeof(DockPanePlugin).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttribute<PluginAttribute>() is PluginAttribute plugin
                    && plugin.Name + "." + plugin.DeveloperId == id);
                record = type == null ? null : new DockPanePluginRecord(type);
                _records[id] = record;
            }
            return record;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                return exception.Types.Where(t => t != null);
            }
        }
    }

    public class PluginRecord
    {
        public bool IsEnabled => true;
    }

    public class DockPanePluginRecord : PluginRecord
    {
        private readonly Type _type;

        internal DockPanePluginRecord(Type type)
        {
            _type = type;
        }

        public DockPanePlugin LoadedPlugin { get; private set; }

        public void LoadPlugin() => LoadedPlugin = (DockPanePlugin)Activator.CreateInstance(_type);
    }
}

namespace Autodesk.Navisworks.Api.Interop
{
    // Reached by the plug-in by reflection only, hence internal.
    internal enum LcUCIPExecutionContext
    {
        eRIBBON
    }

    internal class LcRmFrameworkInterface
    {
        private static readonly LcRmFrameworkInterface Instance = new LcRmFrameworkInterface();

        public static LcRmFrameworkInterface GetImpl() => Instance;

        /// <summary>Runs a built-in command; the stand-in knows only the section fit, which fits the view to the selection.</summary>
        public void ExecuteCommand(string commandId, LcUCIPExecutionContext context)
        {
            if (commandId == "RoamerGUI_OM_SECTION_FIT_SELECTION") Application.ActiveDocument.ActiveView.FocusOnCurrentSelection();
        }
    }
}
