/*
 * Navisworks dock pane that hosts the WPF ClashResolverView inside a Windows Forms ElementHost,
 * with a ClashResolverViewModel built for the active document when Navisworks requests the pane.
 * If building the view model or the view throws, the error is logged and the empty host is still
 * returned, so the pane opens blank instead of failing. DestroyControlPane disposes whatever
 * control it is handed back.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using LorroFen.ViewModels;
using LorroFen.Views;
using System;
using System.Windows.Forms;
using LorroFen.Services;

namespace LorroFen.Plugins
{
    /// <summary>
    /// The plugin name and developer id combine into LorroFenClashResolver.LorroFen, the exact
    /// string the command handler passes to FindPlugin to toggle this pane. Renaming either part
    /// breaks that toggle.
    /// </summary>
    [Plugin("LorroFenClashResolver", "LorroFen", DisplayName = "Средство разрешения коллизий", ToolTip="Инструмент для подготовки команд корректировки модели")]
    [DockPanePlugin(350, 600, AutoScroll = true, MinimumHeight = 250, MinimumWidth = 200)]
    public class ClashResolverPane : DockPanePlugin
    {
        public override Control CreateControlPane()
        {
            var host = new System.Windows.Forms.Integration.ElementHost();
            host.Dock = System.Windows.Forms.DockStyle.Fill;
            // With AutoSize off, the host does not size itself to its WPF content. The fit handler
            // below controls the size instead.
            host.AutoSize = false;

            try
            {
                // The active document is read once, at pane creation time.
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                var vm = new ClashResolverViewModel(doc);
                var view = new ClashResolverView { DataContext = vm };
                host.Child = view;

                // Dock fill alone is not relied on: the host is resized to the parent's client
                // area when attached and on every resize of the parent. The Resize handler moves
                // from the old parent to the new one each time the parent changes.
                Control resizedParent = null;
                EventHandler fit = (rs, re) =>
                {
                    if (host.Parent != null)
                    {
                        host.Width = host.Parent.ClientSize.Width;
                        host.Height = host.Parent.ClientSize.Height;
                    }
                };
                host.ParentChanged += (s, e) =>
                {
                    if (resizedParent != null) resizedParent.Resize -= fit;
                    resizedParent = host.Parent;
                    if (host.Parent != null) host.Parent.Resize += fit;
                    // Called directly once the handler is attached, so the host is sized
                    // immediately instead of only after the parent's next resize.
                    fit(s, e);
                };
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("ClashResolverPane.CreateControlPane", ex);
            }
            return host;
        }

        public override void DestroyControlPane(Control pane)
        {
            if (pane != null)
            {
                pane.Dispose();
            }
        }
    }
}
