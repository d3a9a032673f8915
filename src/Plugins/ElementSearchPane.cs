/*
 * Navisworks dock pane that hosts the WPF ElementSearchView in a Windows Forms ElementHost, bound
 * to an ElementSearchViewModel created for the document that is active when the pane is built.
 * Construction errors are logged and the host is returned anyway, leaving an empty pane.
 * DestroyControlPane disposes the control it receives.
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
    /// LorroFenElementSearch.LorroFen, built from these two ids, is the name the command handler
    /// looks up when it toggles this pane.
    /// </summary>
    [Plugin("LorroFenElementSearch", "LorroFen", DisplayName = "Поиск элементов по ID", ToolTip="Поиск и выделение элементов модели по их идентификаторам")]
    [DockPanePlugin(600, 500, AutoScroll = true, MinimumHeight = 300, MinimumWidth = 400)]
    public class ElementSearchPane : DockPanePlugin
    {
        public override Control CreateControlPane()
        {
            var host = new System.Windows.Forms.Integration.ElementHost();
            host.Dock = System.Windows.Forms.DockStyle.Fill;
            // AutoSize stays off so the host does not size to its content. The fit handler below
            // sets its width and height.
            host.AutoSize = false;

            try
            {
                // The document is captured once. A document opened later is not picked up by this
                // view model.
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                var vm = new ElementSearchViewModel(doc);
                var view = new ElementSearchView { DataContext = vm };
                host.Child = view;

                // The host follows the parent's client size on attach and on every resize of the
                // parent. Each change of parent moves the Resize handler from the old parent to the
                // new one.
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
                    fit(s, e);
                };
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("ElementSearchPane.CreateControlPane", ex);
            }
            return host;
        }

        public override void DestroyControlPane(Control pane)
        {
            // A null pane is ignored; otherwise the host is disposed, and its WPF child with it.
            pane?.Dispose();
        }
    }
}
