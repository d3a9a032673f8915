/*
 * Runs a three-panel sign-in dialog, with login, registration and password reset, on top of the
 * shared AuthService. Each button handler follows the same sequence: trim the email, check the
 * required fields, put its button into a disabled loading state, await the service, restore the
 * button, then act on success or show the returned error under its own panel. If anything throws,
 * the catch block restores the button and shows the exception message. Switching panels collapses
 * the others and hides all three error blocks so messages do not carry over.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorroFen.Models;
using LorroFen.Services;

namespace LorroFen.Views
{
    public partial class AuthWindow : Window
    {
        private readonly AuthService _authService = AppServices.Auth;

        public AuthWindow()
        {
            InitializeComponent();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The email is trimmed, but the password is passed exactly as typed.
                string email = LoginEmailTextBox.Text.Trim();
                string password = LoginPasswordBox.Password;

                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                {
                    ShowError(LoginErrorTextBlock, "Заполните все поля.");
                    return;
                }

                // The button stays disabled until the awaited call returns, so repeated clicks
                // cannot start a second login.
                SetLoading(LoginButton, true, "ВХОД...");

                var result = await _authService.LoginAsync(email, password);

                SetLoading(LoginButton, false, "ВОЙТИ");

                if (result.Success)
                {
                    MessageBox.Show("Вы успешно вошли в систему!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    // DialogResult true tells a caller that opened the window with ShowDialog that
                    // sign-in succeeded; on failure the window stays open with the error shown.
                    DialogResult = true;
                    this.Close();
                }
                else
                {
                    ShowError(LoginErrorTextBlock, result.ErrorMessage ?? "Ошибка сервера.");
                }
            }
            catch (Exception ex)
            {
                SetLoading(LoginButton, false, "ВОЙТИ");
                ShowError(LoginErrorTextBlock, $"Системная ошибка: {ex.Message}");
            }
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string email = RegEmailTextBox.Text.Trim();
                string password = RegPasswordBox.Password;

                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                {
                    ShowError(RegErrorTextBlock, "Заполните все поля.");
                    return;
                }

                SetLoading(RegisterButton, true, "РЕГИСТРАЦИЯ...");

                var result = await _authService.RegisterAsync(email, password);

                SetLoading(RegisterButton, false, "ЗАРЕГИСТРИРОВАТЬСЯ");

                if (result.Success)
                {
                    MessageBox.Show("Аккаунт успешно создан! Теперь выполните вход.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Registration does not sign the user in: the email is copied into the login
                    // form and the login panel is shown, so only the password has to be typed.
                    LoginEmailTextBox.Text = email;
                    SwitchToLogin();
                }
                else
                {
                    ShowError(RegErrorTextBlock, result.ErrorMessage ?? "Ошибка при регистрации.");
                }
            }
            catch (Exception ex)
            {
                SetLoading(RegisterButton, false, "ЗАРЕГИСТРИРОВАТЬСЯ");
                ShowError(RegErrorTextBlock, $"Системная ошибка: {ex.Message}");
            }
        }

        private async void RequestCodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string email = ResetEmailTextBox.Text.Trim();
                if (string.IsNullOrEmpty(email))
                {
                    ShowError(ResetErrorTextBlock, "Укажите email.");
                    return;
                }

                // Clears an error left from a previous attempt before the request; the info text
                // is shown only on success.
                ResetErrorTextBlock.Visibility = Visibility.Collapsed;
                SetLoading(RequestCodeButton, true, "ОТПРАВКА...");

                var result = await _authService.RequestPasswordResetAsync(email);

                SetLoading(RequestCodeButton, false, "ПОЛУЧИТЬ КОД");

                if (result.Success)
                {
                    ResetInfoTextBlock.Text = "Если аккаунт существует, код отправлен на email. Введите его ниже.";
                    ResetInfoTextBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    ShowError(ResetErrorTextBlock, result.ErrorMessage ?? "Не удалось отправить код.");
                }
            }
            catch (Exception ex)
            {
                SetLoading(RequestCodeButton, false, "ПОЛУЧИТЬ КОД");
                ShowError(ResetErrorTextBlock, $"Системная ошибка: {ex.Message}");
            }
        }

        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads the same email field as the code request, so both steps use whatever
                // address is in it at the time.
                string email = ResetEmailTextBox.Text.Trim();
                string resetCode = ResetCodeTextBox.Text.Trim();
                string newPassword = ResetNewPasswordBox.Password;

                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(resetCode) || string.IsNullOrEmpty(newPassword))
                {
                    ShowError(ResetErrorTextBlock, "Заполните email, код и новый пароль.");
                    return;
                }

                SetLoading(ResetButton, true, "СОХРАНЕНИЕ...");

                var result = await _authService.ResetPasswordAsync(email, resetCode, newPassword);

                SetLoading(ResetButton, false, "СМЕНИТЬ ПАРОЛЬ");

                if (result.Success)
                {
                    MessageBox.Show("Пароль изменён. Теперь войдите с новым паролем.", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);

                    LoginEmailTextBox.Text = email;
                    SwitchToLogin();
                }
                else
                {
                    ShowError(ResetErrorTextBlock, result.ErrorMessage ?? "Не удалось сменить пароль.");
                }
            }
            catch (Exception ex)
            {
                SetLoading(ResetButton, false, "СМЕНИТЬ ПАРОЛЬ");
                ShowError(ResetErrorTextBlock, $"Системная ошибка: {ex.Message}");
            }
        }

        /// <summary>
        /// Collapsing all three panels before showing the register panel leaves exactly one
        /// visible, whichever panel was open.
        /// </summary>
        private void SwitchToRegister_Click(object sender, MouseButtonEventArgs e)
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Collapsed;
            ResetPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Visible;
            HideErrors();
        }

        private void SwitchToReset_Click(object sender, MouseButtonEventArgs e)
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Collapsed;
            ResetPanel.Visibility = Visibility.Visible;
            // Hides the code-sent notice so it does not remain from an earlier visit to the reset
            // panel.
            ResetInfoTextBlock.Visibility = Visibility.Collapsed;
            HideErrors();
        }

        private void SwitchToLogin_Click(object sender, MouseButtonEventArgs e)
        {
            SwitchToLogin();
        }

        /// <summary>
        /// Used by the login link and by successful registration and reset, all of which return the
        /// user to the login panel.
        /// </summary>
        private void SwitchToLogin()
        {
            RegisterPanel.Visibility = Visibility.Collapsed;
            ResetPanel.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible;
            HideErrors();
        }

        private void HideErrors()
        {
            LoginErrorTextBlock.Visibility = Visibility.Collapsed;
            RegErrorTextBlock.Visibility = Visibility.Collapsed;
            ResetErrorTextBlock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Does not clear the other error blocks; HideErrors does that on each panel switch.
        /// </summary>
        private void ShowError(TextBlock block, string msg)
        {
            block.Text = msg;
            block.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The text argument replaces the button's content, so each caller passes its busy label
        /// when starting and its normal label when finishing.
        /// </summary>
        private void SetLoading(Button btn, bool isLoading, string text)
        {
            btn.IsEnabled = !isLoading;
            btn.Content = text;
        }
    }
}
