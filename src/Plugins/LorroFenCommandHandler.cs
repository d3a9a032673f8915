/*
 * Ribbon command handler for the plugin. The attributes declare the ribbon layout file, the tab
 * and nine command ids, and ExecuteCommand dispatches each id to a dialog, a dock pane toggle or a
 * section cut action. Every command except clash resolver, about and account must first pass
 * CheckLicense, which waits synchronously on the license service and shows a warning when access
 * is refused. Each dialog is owned by the Navisworks main window and registered with the
 * window-state tracker under a fixed key before ShowDialog. The static constructor installs an
 * assembly resolver so that DLLs placed beside the plugin assembly can be found.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using LorroFen.Models;
using LorroFen.Services;
using LorroFen.Services.Bcf;
using LorroFen.Utils;
using LorroFen.ViewModels;
using LorroFen.Views;
using Newtonsoft.Json.Linq;
using WinFormsWindow = System.Windows.Forms.IWin32Window;

namespace LorroFen.Plugins
{
    // The Icon and LargeIcon file names and the ribbon layout file are resolved by Navisworks.
    // Each Command id here must match a case in ExecuteCommand and the ids used in
    // LorroFenNavi.xaml.
    [Plugin("LorroFenCommands", "LorroFen", DisplayName = "Команды LorroFen NaVi")]
    [RibbonLayout("LorroFenNavi.xaml")]
    [RibbonTab("ID_LorroFenNavi_Tab")]
    [Command("ID_ClashGrouper_Button",
        Icon = "clashgrouper_16.png",
        LargeIcon = "clashgrouper_32.png",
        ToolTip = "Группировка коллизий по параметру",
        DisplayName = "Группировка\nколлизий")]
    [Command("ID_BcfExport_Button",
        Icon = "bcfexport_16.png",
        LargeIcon = "bcfexport_32.png",
        ToolTip = "Выгрузка коллизий Clash Detective в формат BCF",
        DisplayName = "Экспорт\nв BCF")]
    [Command("ID_ClashResolver_Button",
        Icon = "clashgrouper_16.png",
        LargeIcon = "clashgrouper_32.png",
        ToolTip = "Средство разрешения коллизий",
        DisplayName = "Средство\nразрешения")]
    [Command("ID_About_Button",
        Icon = "about_16.png",
        LargeIcon = "about_32.png",
        ToolTip = "Информация о плагине LorroFen NaVi",
        DisplayName = "О плагине")]
    [Command("ID_Account_Button",
        Icon = "account_16.png",
        LargeIcon = "account_32.png",
        ToolTip = "Управление подпиской и профилем",
        DisplayName = "Аккаунт")]
    [Command("ID_ElementSearch_Button",
        Icon = "search_16.png",
        LargeIcon = "search_32.png",
        ToolTip = "Поиск и выделение элементов по ID",
        DisplayName = "Поиск по ID")]
    [Command("ID_CutSelected_Button",
        Icon = "SectionCutHelper_16.png",
        LargeIcon = "SectionCutHelper_32.png",
        ToolTip = "Создать область сечения вокруг выбранных элементов",
        DisplayName = "Обрезать\nвыбранное")]
    [Command("ID_CutSelected_Item",
        Icon = "SectionCutHelper_16.png",
        LargeIcon = "SectionCutHelper_32.png",
        ToolTip = "Создать область сечения вокруг выбранных элементов",
        DisplayName = "Обрезать выбранное")]
    [Command("ID_ClearSection_Button",
        Icon = "SectionCutHelperCancel_16.png",
        LargeIcon = "SectionCutHelperCancel_32.png",
        ToolTip = "Отменить (сбросить) область сечения",
        DisplayName = "Отменить обрезку")]
    public class LorroFenCommandHandler : CommandHandlerPlugin
    {
        public LorroFenCommandHandler()
        {
        }

        // The static constructor runs once before the first use of the type, so the resolver is
        // registered before any command needs a dependency. Even the error logging is wrapped,
        // because an exception escaping a type initializer would leave the whole class unusable.
        static LorroFenCommandHandler()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                LorroFen.Services.PluginLogger.Log("=== LorroFenCommandHandler STATIC INIT ===");
            }
            catch (Exception ex)
            {
                try { LorroFen.Services.PluginLogger.LogError("StaticInit", ex); } catch { }
            }
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the simple name is used, and version and culture are ignored. For example,
                // a request for Newtonsoft.Json with any version resolves to Newtonsoft.Json.dll
                // in the plugin's folder, if that file exists.
                var assemblyName = new AssemblyName(args.Name).Name;
                var assemblyPath = typeof(LorroFenCommandHandler).Assembly.Location;
                var directory = Path.GetDirectoryName(assemblyPath);
                
                // Location is empty for an assembly loaded from memory, which leaves no folder to
                // search. Returning null lets the runtime continue with its normal failure.
                if (string.IsNullOrEmpty(directory)) return null!;
                
                var potentialPath = Path.Combine(directory, assemblyName + ".dll");
                if (File.Exists(potentialPath))
                {
                    return Assembly.LoadFrom(potentialPath);
                }
            }
            catch (Exception ex)
            {
                LorroFen.Services.PluginLogger.LogError("AssemblyResolve", ex);
            }
            return null!;
        }

        // The method always returns 0, whether the command ran, was refused, was unknown or threw.
        // Unknown names fall through the switch with no effect. Every exception is logged with the
        // command name and shown in a message box, so none reaches Navisworks.
        public override int ExecuteCommand(string name, params string[] parameters)
        {
            try
            {
                switch (name)
                {
                    case "ID_ClashGrouper_Button":
                        // The license keys are fixed strings: ClashGrouper, BCF.Clash, and Select.
                        // Select is shared by element search, cut selected and clear section.
                        if (!CheckLicense("ClashGrouper")) return 0; // Блокируем!
                        ShowClashGrouperWindow();
                        break;
                    case "ID_BcfExport_Button":
                        if (!CheckLicense("BCF.Clash")) return 0; // Блокируем!
                        ExportClashesToBcf();
                        break;
                    case "ID_ClashResolver_Button":
                        ToggleClashResolverPane();
                        break;
                    case "ID_About_Button":
                        ShowAboutWindow();
                        break;
                    case "ID_Account_Button":
                        ShowAccountWindow();
                        break;
                    case "ID_ElementSearch_Button":
                        if (!CheckLicense("Select")) return 0; // Блокируем!
                        ToggleElementSearchPane();
                        break;
                    // The ribbon item and the ribbon button run the same cut.
                    case "ID_CutSelected_Item":
                    case "ID_CutSelected_Button":
                        if (!CheckLicense("Select")) return 0;
                        CutSelected();
                        break;
                    case "ID_ClearSection_Button":
                        if (!CheckLicense("Select")) return 0;
                        ClearSection();
                        break;
                }
            }
            catch (Exception ex)
            {
                LorroFen.Services.PluginLogger.LogError("ExecuteCommand(" + name + ")", ex);
                System.Windows.MessageBox.Show($"Ошибка: {ex.Message}", "LorroFen NaVi — Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            return 0;
        }

        // The clash resolver id is always reported as disabled, whatever the document or license
        // state. Every other id is reported as enabled.
        public override CommandState CanExecuteCommand(string name)
        {
            if (name == "ID_ClashResolver_Button")
            {
                return new CommandState(false);
            }
            return new CommandState(true);
        }

        /// <summary>
        /// Проверяет лицензию перед выполнением команды.
        /// </summary>
        private bool CheckLicense(string pluginName)
        {
            try
            {
                // Task.Run starts the async check on the thread pool before blocking, so its
                // continuations do not try to resume on the UI thread that is waiting here. No
                // login prompt is shown, and an offline check is allowed.
                var licenseResult = Task.Run(() => 
                    AppServices.Licenses.CheckAccessAsync(pluginName, interactive: false, allowOffline: true)
                ).GetAwaiter().GetResult();
                
                if (!licenseResult.IsAuthorized)
                {
                    // When the service gives no message, a generic no-access text naming the
                    // license key is shown.
                    System.Windows.MessageBox.Show(
                        licenseResult.ErrorMessage ?? $"Нет доступа к {pluginName}.",
                        "Лицензия",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                PluginLogger.LogError($"CheckLicense({pluginName})", ex);
                // Any exception counts as no access. No message box appears; only the log records
                // the failure.
                return false;
            }
        }

        private void ToggleClashResolverPane()
        {
            // Nothing happens if the record is missing, is not a dock pane or is disabled.
            // Otherwise the pane is loaded on first use and its visibility is flipped.
            var plugin = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LorroFenClashResolver.LorroFen") as DockPanePluginRecord;
            if (plugin is {IsEnabled: true})
            {
                if (plugin.LoadedPlugin == null)
                {
                    plugin.LoadPlugin();
                }
                
                // LoadedPlugin is checked again after LoadPlugin rather than assumed to be set.
                if (plugin.LoadedPlugin != null)
                {
                    if (plugin.LoadedPlugin.Visible)
                    {
                        plugin.LoadedPlugin.Visible = false;
                    }
                    else
                    {
                        plugin.LoadedPlugin.Visible = true;
                    }
                }
            }
        }

        private void ShowClashGrouperWindow()
        {
            // Each opening builds a new service and view model, so no state carries over from an
            // earlier window.
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return;

            var service = new ClashGrouperService();
            var viewModel = new ClashGrouperViewModel(doc, service);
            var window = new ClashGrouperView { DataContext = viewModel };
            
            var helper = new WindowInteropHelper(window);
            // Giving the WPF dialog the Navisworks main window as its owner keeps it above that
            // window.
            helper.Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
            // Track must be called before ShowDialog, because ShowDialog blocks until the window
            // closes.
            AppServices.WindowState.Track(window, "ClashGrouperWindow");

            // Закрываем окно по запросу модели представления
            viewModel.RequestClose += (_, _) => window.Close();
            
            window.ShowDialog();
        }

        private static void ExportClashesToBcf()
        {
            // The flow is: gather tests and saved viewpoints, load the stored settings, show the
            // dialog, save the confirmed settings, run the timed export, then show the report. An
            // exception thrown by Run goes up to ExecuteCommand's catch, and by then the settings
            // are already saved.
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return;

            var source = new NavisworksClashSource(doc);
            var tests = source.GetTests();
            var viewpoints = new NavisworksSavedViewpointSource(doc).GetSavedViewpoints();

            // The export only stops here when both lists are empty. Either one alone is enough to
            // continue.
            if (tests.Count == 0 && viewpoints.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "В документе нет ни проверок Clash Detective, ни сохранённых видов. Создайте и запустите проверку либо сохраните вид, затем повторите экспорт.",
                    "Экспорт в BCF",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            var settings = BcfExportSettingsStore.Load();
            // An Author that is null or whitespace is replaced by the stored AccountEmail setting,
            // which may itself be null.
            if (string.IsNullOrWhiteSpace(settings.Author))
            {
                settings.Author = AppServices.Settings.Get<string?>("AccountEmail");
            }
            var viewModel = new BcfExportViewModel(tests, viewpoints, settings, SuggestedExportName(doc));
            var window = new BcfExportView { DataContext = viewModel };

            var helper = new WindowInteropHelper(window);
            helper.Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
            AppServices.WindowState.Track(window, "BcfExportWindow");

            viewModel.RequestClose += (_, _) => window.Close();
            window.ShowDialog();

            // Any result other than OK ends here, and neither the settings nor any file is
            // written.
            if (!viewModel.DialogResultOk)
            {
                return; // Пользователь отменил
            }

            var exportSettings = viewModel.ToSettings();
            // Saving before the run means the confirmed choices persist even if the export fails.
            BcfExportSettingsStore.Save(exportSettings);

            // The stopwatch times only the export run, not the dialog.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var result = new BcfExportService(doc).Run(exportSettings);
            stopwatch.Stop();

            ShowBcfExportReport(result, exportSettings.OutputPath, stopwatch.Elapsed);
        }

        private static void ShowBcfExportReport(
            Bcf.Core.Clash.BcfExportResult result, string outputPath, TimeSpan elapsed)
        {
            // The report shows the export result, the output path and the elapsed time.
            var viewModel = new BcfExportReportViewModel(result, outputPath, elapsed);
            var window = new BcfExportReportView { DataContext = viewModel };

            var helper = new WindowInteropHelper(window);
            helper.Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;
            AppServices.WindowState.Track(window, "BcfExportReportWindow");

            viewModel.RequestClose += (_, _) => window.Close();
            window.ShowDialog();
        }

        private static string SuggestedExportName(Autodesk.Navisworks.Api.Document document)
        {
            // The name comes from FileName, or from CurrentFileName when FileName is empty. For
            // example, a document path ending in Tower.nwf gives Tower.
            var path = string.IsNullOrEmpty(document.FileName) ? document.CurrentFileName : document.FileName;
            if (string.IsNullOrEmpty(path))
            {
                return "clashes";
            }
            try
            {
                return Path.GetFileNameWithoutExtension(path);
            }
            catch (ArgumentException)
            {
                // A path that GetFileNameWithoutExtension rejects gets the same fallback name as
                // an unsaved document.
                return "clashes";
            }
        }

        private void ShowAboutWindow()
        {
            // No RequestClose hookup is needed here, because this window is not built from a view
            // model.
            var window = new AboutWindow();

            var helper = new WindowInteropHelper(window);
            helper.Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;

            AppServices.WindowState.Track(window, "AboutWindow");
            window.ShowDialog();
        }

        private void ToggleElementSearchPane()
        {
            var plugin = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LorroFenElementSearch.LorroFen") as DockPanePluginRecord;
            if (plugin is {IsEnabled: true})
            {
                if (plugin.LoadedPlugin == null)
                {
                    plugin.LoadPlugin();
                }
                
                if (plugin.LoadedPlugin != null)
                {
                    if (plugin.LoadedPlugin.Visible)
                    {
                        plugin.LoadedPlugin.Visible = false;
                    }
                    else
                    {
                        plugin.LoadedPlugin.Visible = true;
                    }
                }
            }
        }

        // --- Обрезка по выбранным объектам ---
        private void CutSelected()
        {
            // The steps are: cut to the bounding box of the current selection, then run the
            // built-in fit-selection section command. A missing document returns silently. An
            // empty selection, a box that cannot be computed, or a cut that is not applied each
            // stop with a message.
            var document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (document == null) return;

            ModelItemCollection selection = document.CurrentSelection.SelectedItems;
            if (selection.Count == 0)
            {
                System.Windows.MessageBox.Show("Нет выбранных элементов. Выберите элементы в модели и повторите.",
                    "Обрезать выбранное", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            BoundingBox3D box = SectionCutHelper.ComputeBoundingBox(selection);
            if (box == null)
            {
                System.Windows.MessageBox.Show("Не удалось определить границы выбранных элементов.",
                    "Обрезать выбранное", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (!SectionCutHelper.ApplyBoxCut(document.ActiveView, box))
            {
                System.Windows.MessageBox.Show("Подрезка не применена.",
                    "Обрезать выбранное", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // This runs only after ApplyBoxCut reports success.
            SectionCutHelper.ExecuteBuiltInCommand(SectionCutHelper.CmdSectionFitSelection);
        }

        // --- Сброс обрезки ---
        private void ClearSection()
        {
            // No selection is needed here. The cut on the active view is cleared, and a missing
            // document returns silently.
            var document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (document == null) return;
            SectionCutHelper.ClearCut(document.ActiveView);
        }

        private void ShowAccountWindow()
        {
            System.Windows.Window window;
            // The login state decides which window opens. Both windows are tracked under the same
            // AccountWindow key.
            if (!AppServices.Auth.IsLoggedIn())
            {
                window = new AuthWindow();
            }
            else
            {
                window = new AccountWindow();
            }

            var helper = new WindowInteropHelper(window);
            helper.Owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle;

            AppServices.WindowState.Track(window, "AccountWindow");
            window.ShowDialog();
        }
    }
}
