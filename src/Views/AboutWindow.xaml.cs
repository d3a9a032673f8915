/*
 * Backs the About dialog: the constructor fills in the installed version from the executing
 * assembly, and once the window has loaded it fetches the changelog through ChangelogService,
 * binds its version list, enables the download button when a link comes back and shows a
 * newer-version hint. The download button reads the link stored in _downloadUrl, resolves it again
 * through ChangelogService and opens the result in the system browser. Failures in either network
 * step are logged through PluginLogger and reported in the window rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Threading.Tasks;
using LorroFen.Services;
using LorroFen.Models;

namespace LorroFen.Views
{
    /// <summary>
    /// Логика взаимодействия для AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Set only when the changelog supplies a non-empty link; while it stays null the download
        /// button opens the fixed default address.
        /// </summary>
        private string _downloadUrl = null;
        private readonly ChangelogService _changelogService = new ChangelogService();

        public AboutWindow()
        {
            InitializeComponent();
            LoadVersion();
            // The changelog request starts on Loaded rather than in the constructor, so the window
            // appears first; the async lambda lets the handler await without blocking the UI
            // thread.
            Loaded += async (s, e) => await LoadChangelogAsync();
        }

        /// <summary>
        /// Загружает версию плагина из информации о сборке
        /// </summary>
        private void LoadVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version?.ToString() ?? "Неизвестно";
        }

        /// <summary>
        /// Загружает историю изменений с сервера
        /// </summary>
        private async Task LoadChangelogAsync()
        {
            try
            {
                ChangelogInfo info = await _changelogService.GetChangelogAsync();

                // A null result and a thrown exception both end with a failure message, but only
                // the exception is logged.
                if (info == null)
                {
                    ChangelogStatus.Text = "Не удалось загрузить историю изменений.";
                    return;
                }

                // The status text is hidden and the list shown only when there is at least one
                // version; a null or empty list keeps the status visible with an empty-history
                // note.
                if (info.Versions != null && info.Versions.Count > 0)
                {
                    ChangelogList.ItemsSource = info.Versions;
                    ChangelogStatus.Visibility = Visibility.Collapsed;
                    ChangelogScroll.Visibility = Visibility.Visible;
                }
                else
                {
                    ChangelogStatus.Text = "История изменений пуста.";
                }

                if (!string.IsNullOrEmpty(info.DownloadUrl))
                {
                    _downloadUrl = info.DownloadUrl;
                    DownloadButton.IsEnabled = true;
                }

                ShowLatestVersionHint(info.LatestVersion);
            }
            catch (Exception ex)
            {
                ChangelogStatus.Text = "Не удалось загрузить историю изменений.\n" +
                    "Проверьте подключение к интернету.";
                PluginLogger.LogError("LoadChangelog", ex);
            }
        }

        /// <summary>
        /// Показывает номер последней версии рядом с установленной,
        /// если она новее — визуально напоминает об обновлении
        /// </summary>
        private void ShowLatestVersionHint(string latestVersion)
        {
            if (string.IsNullOrEmpty(latestVersion)) return;

            System.Version current = Assembly.GetExecutingAssembly().GetName().Version;
            System.Version latest;

            if (!System.Version.TryParse(latestVersion, out latest)) return;
            if (current == null || latest <= current) return;

            LatestVersionText.Text = "(доступна " + latestVersion + ")";
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            string downloadUrl = "https://www.lorrofen.example";
            if (!string.IsNullOrEmpty(_downloadUrl))
            {
                // Disabled while resolving so a second click cannot start another resolve; the
                // finally block re-enables it even if resolving throws. A failed resolve is logged
                // and the changelog's address is opened unchanged.
                DownloadButton.IsEnabled = false;
                try
                {
                    downloadUrl = await ChangelogService.ResolveDownloadUrlAsync(_downloadUrl);
                }
                catch (Exception ex)
                {
                    PluginLogger.LogError("DownloadButton_Click", ex);
                    downloadUrl = _downloadUrl;
                }
                finally
                {
                    DownloadButton.IsEnabled = true;
                }
            }

            // UseShellExecute hands the address to the operating system, which opens it in the
            // default browser instead of treating it as a program path.
            Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
        }

        /// <summary>
        /// Открывает ссылки в браузере
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled stops the hyperlink from also trying to navigate inside
            // the window.
            e.Handled = true;
        }

        /// <summary>
        /// Закрывает окно
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
