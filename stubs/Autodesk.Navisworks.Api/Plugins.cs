// Stand-in of the CAD host's API (Navisworks): the plug-in base types and attributes, only the
// members the plug-in uses. Not the host's code.
using System;
using System.Windows.Forms;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DockPanePluginAttribute : Attribute
    {
        /// <summary>
        /// The stub drops the preferred width and height, while the host sizes the docked pane from
        /// them.
        /// </summary>
        public DockPanePluginAttribute(int preferredWidth, int preferredHeight)
        {
        }

        public bool AutoScroll { get; set; }
        public int MinimumHeight { get; set; }
        public int MinimumWidth { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string layoutFile)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id)
        {
        }

        public string Icon { get; set; }
        public string LargeIcon { get; set; }
        public string ToolTip { get; set; }
        public string DisplayName { get; set; }
    }

    public class CommandState
    {
        /// <summary>
        /// The flag is dropped here, while the host keeps it as the command's enabled state, so a
        /// disabled command cannot be seen in the stub.
        /// </summary>
        public CommandState(bool isEnabled)
        {
        }
    }

    public abstract class CommandHandlerPlugin
    {
        public abstract int ExecuteCommand(string name, params string[] parameters);

        public abstract CommandState CanExecuteCommand(string name);
    }

    public abstract class DockPanePlugin
    {
        public bool Visible { get; set; }

        public abstract Control CreateControlPane();

        public abstract void DestroyControlPane(Control pane);
    }

    public abstract class AddInPlugin
    {
        public abstract int Execute(params string[] parameters);
    }

    public abstract class EventWatcherPlugin
    {
        public abstract void OnLoaded();

        public abstract void OnUnloading();
    }
}
