/*
 * Shows the signed-in account: on load it reads the stored token from the shared AuthService and
 * posts it to /account/info. On success it shows the email, saves it to settings and lists the
 * licenses. When the request fails with status 0 or a 5xx status, it first reports the time left
 * on recent cached license checks, then an emergency-access period from LicenseManager, and only
 * then a plain error. Logout goes through the same AuthService and closes the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using LorroFen.Services;

namespace LorroFen.Views
{
    public partial class AccountWindow : Window
    {
        private readonly AuthService _authService = AppServices.Auth;

        public AccountWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var token = _authService.GetToken();
                // Without a token there is nothing to send to the server, so the window reports
                // the error and closes itself before any request.
                if (string.IsNullOrEmpty(token))
                {
                    MessageBox.Show("Токен авторизации не найден.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                    return;
                }

                var requestBody = new { token = token };
                var response = await AppServices.ApiClient.PostAsync<LorroFen.Models.AccountInfoResponse>("/account/info", requestBody);

                if (response.Success && response.Data != null)
                {
                    EmailTextBlock.Text = response.Data.Email;

                    OfflineWarningText.Visibility = Visibility.Collapsed;
                    AppServices.Settings.Set("AccountEmail", response.Data.Email);

                    if (response.Data.Licenses == null || response.Data.Licenses.Count == 0)
                    {
                        LoadingText.Text = "У вас нет активных подписок.";
                        LoadingText.Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170));
                    }
                    else
                    {
                        LoadingText.Visibility = Visibility.Collapsed;
                        LicensesItemsControl.Visibility = Visibility.Visible;
                        LicensesItemsControl.ItemsSource = response.Data.Licenses;
                    }
                }
                else
                {
                    // Status 0 and any 5xx status take the offline paths; other failures, such as
                    // 4xx answers, go straight to the error text below.
                    if (response.StatusCode == 0 || response.StatusCode >= 500)
                    {
                        var cacheDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "LorroFen");
                        TimeSpan? bestRemaining = null;
                        if (Directory.Exists(cacheDir))
                        {
                            foreach (var file in Directory.GetFiles(cacheDir, "license_cache_*.dat"))
                            {
                                // The part of the file name after the prefix is the key passed to
                                // LicenseManager; a file whose check date comes back as
                                // DateTime.MinValue is skipped.
                                var fileName = Path.GetFileNameWithoutExtension(file).Replace("license_cache_", "");
                                var lastCheck = LicenseManager.GetLastSuccessfulCheck(fileName);
                                if (lastCheck != DateTime.MinValue)
                                {
                                    var elapsed = DateTime.Now - lastCheck;
                                    // Each cache checked within the last three days gives a
                                    // remaining time of three days minus the elapsed time, and the
                                    // smallest wins: a check 1 day 6 hours ago leaves 1 day 18
                                    // hours, shown as 1 дн. 18 ч. 0 мин.
                                    if (elapsed.TotalDays <= 3)
                                    {
                                        var remaining = TimeSpan.FromDays(3) - elapsed;
                                        if (!bestRemaining.HasValue || remaining < bestRemaining.Value)
                                            bestRemaining = remaining;
                                    }
                                }
                            }
                        }
                        if (bestRemaining.HasValue)
                        {
                            EmailTextBlock.Text = "Автономный режим";
                            LoadingText.Visibility = Visibility.Collapsed;
                            OfflineWarningText.Visibility = Visibility.Visible;
                            OfflineWarningText.Text = $"Нет связи с сервером. Лицензия не проверена!\n" +
                                $"Осталось: {bestRemaining.Value.Days} дн. {bestRemaining.Value.Hours} ч. {bestRemaining.Value.Minutes} мин.";
                            return;
                        }

                        // Reached only when no cache is recent enough; the date shown is one day
                        // before EmergencyAccessUntil and is labelled as the last included day.
                        if (DateTime.Now < LicenseManager.EmergencyAccessUntil)
                        {
                            EmailTextBlock.Text = "Аварийный режим";
                            LoadingText.Visibility = Visibility.Collapsed;
                            OfflineWarningText.Visibility = Visibility.Visible;
                            OfflineWarningText.Text = "Сервер лицензий временно недоступен. Команды работают без проверки\n" +
                                $"до {LicenseManager.EmergencyAccessUntil.AddDays(-1):dd.MM.yyyy} включительно.";
                            return;
                        }
                    }

                    // Also reached by offline failures when neither fallback applies, so the user
                    // sees the server's error message.
                    LoadingText.Text = "Ошибка загрузки данных: " + response.ErrorMessage;
                    LoadingText.Foreground = new SolidColorBrush(Color.FromRgb(255, 85, 85));
                }
            }
            catch (Exception ex)
            {
                LoadingText.Text = "Системная ошибка: " + ex.Message;
                LoadingText.Foreground = new SolidColorBrush(Color.FromRgb(255, 85, 85));
            }
        }

        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            LogoutButton.IsEnabled = false;
            try
            {
                // If the server logout throws, the error is logged and the local Logout is called
                // instead; the success message and Close follow either way.
                await _authService.LogoutAsync();
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("AccountWindow.LogoutButton_Click", ex);
                _authService.Logout();
            }
            finally
            {
                LogoutButton.IsEnabled = true;
            }

            MessageBox.Show("Вы успешно вышли из аккаунта.", "Выход", MessageBoxButton.OK, MessageBoxImage.Information);

            Close();
        }
    }
}
