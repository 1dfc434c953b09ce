/*
 * Runs a borderless account window with three tabbed forms: registration, password change, and a
 * two-step forgotten-password flow. Each tab button sets the tabs' Tag flags and the panel
 * visibility so that one form shows, and it clears the shared status line. Each submit handler
 * trims and checks its fields locally, disables its button, awaits one call on the shared
 * ApiClient, and reports the result in StatusText in gray, green or red. In the forgotten-password
 * flow a code must be sent first; sending hides the step-one panel and starts a 60-second
 * countdown that keeps the send button disabled, and the reset handler reuses the step-one
 * username.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CymeLia
{
    public partial class AccountWindow : Window
    {
        /// <summary>
        /// Matches one or more letters, digits or any of . _ % + -, then an @, then a domain of
        /// letters, digits, dots or hyphens, ending in a dot and at least two letters. The greedy
        /// domain part backtracks, so the last dot-separated label must be purely alphabetic. Both
        /// the register check and the send-code check use this pattern.
        /// </summary>
        private static readonly Regex EmailRegex = new Regex(@"^[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}$", RegexOptions.Compiled);
        /// <summary>
        /// Allows only ASCII letters, digits, underscore and characters in U+4E00–U+9FFF, the main
        /// CJK ideograph block. The pattern is anchored at both ends, so a single space or hyphen
        /// anywhere fails. Length is checked separately.
        /// </summary>
        private static readonly Regex UsernameRegex = new Regex(@"^[a-zA-Z0-9_\u4e00-\u9fff]+$", RegexOptions.Compiled);

        private readonly AppConfig _config;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Stays null until the first successful send-code request and is replaced by a new timer
        /// on each later one. Closing the window or reopening the forgotten-password tab stops it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Counts the seconds left before the send button comes back; only the Tick handler
        /// decrements it.
        /// </summary>
        private int _countdownSeconds;

        public AccountWindow(AppConfig config)
        {
            InitializeComponent();
            _config = config;
            // One client is built per window from the configured URL and secret, and all four
            // requests share it.
            _apiClient = new ApiClient(_config.GetApiUrl(), _config.ApiSecret);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops the timer first so that no further Tick updates touch the button once the
            // window closes.
            _countdownTimer?.Stop();
            Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so presses of other buttons are
            // ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void RegisterTabButton_Click(object sender, RoutedEventArgs e)
        {
            // Tab selection is kept as string flags in Tag; each tab handler sets exactly one flag
            // to "True" and shows only the matching panel.
            RegisterTabButton.Tag = "True";
            ChangePasswordTabButton.Tag = "False";
            ForgotPasswordTabButton.Tag = "False";
            RegisterPanel.Visibility = Visibility.Visible;
            ChangePasswordPanel.Visibility = Visibility.Collapsed;
            ForgotPasswordPanel.Visibility = Visibility.Collapsed;
            // Clears any message left by the previous tab; the text colour is not reset.
            StatusText.Text = "";
        }

        private void ChangePasswordTabButton_Click(object sender, RoutedEventArgs e)
        {
            RegisterTabButton.Tag = "False";
            ChangePasswordTabButton.Tag = "True";
            ForgotPasswordTabButton.Tag = "False";
            RegisterPanel.Visibility = Visibility.Collapsed;
            ChangePasswordPanel.Visibility = Visibility.Visible;
            ForgotPasswordPanel.Visibility = Visibility.Collapsed;
            StatusText.Text = "";
        }

        private void ForgotPasswordTabButton_Click(object sender, RoutedEventArgs e)
        {
            RegisterTabButton.Tag = "False";
            ChangePasswordTabButton.Tag = "False";
            ForgotPasswordTabButton.Tag = "True";
            RegisterPanel.Visibility = Visibility.Collapsed;
            ChangePasswordPanel.Visibility = Visibility.Collapsed;
            ForgotPasswordPanel.Visibility = Visibility.Visible;
            StatusText.Text = "";
            // 重置到第一步
            FpStep1Panel.Visibility = Visibility.Visible;
            FpUsernameTextBox.Text = "";
            FpEmailTextBox.Text = "";
            FpCodeTextBox.Text = "";
            FpNewPasswordBox.Password = "";
            FpConfirmPasswordBox.Password = "";
            // Without this stop, a later tick from a running countdown would overwrite the
            // restored label below with countdown text and later re-enable the button on its own.
            _countdownTimer?.Stop();
            SendCodeButton.IsEnabled = true;
            SendCodeButton.Content = "发送验证码";
        }

        /// <summary>
        /// Called only after the server accepts a send-code request. Trace: the label starts at
        /// 60s; each one-second tick subtracts one, so after 59 ticks it shows 1s, and the 60th
        /// tick reaches 0, stops the timer and restores the button about a minute after sending.
        /// </summary>
        private void StartCountdown()
        {
            _countdownSeconds = 60;
            SendCodeButton.IsEnabled = false;
            SendCodeButton.Content = $"重新发送({_countdownSeconds}s)";
            _countdownTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _countdownTimer.Tick += (s, e) =>
            {
                _countdownSeconds--;
                if (_countdownSeconds <= 0)
                {
                    _countdownTimer.Stop();
                    SendCodeButton.IsEnabled = true;
                    SendCodeButton.Content = "发送验证码";
                }
                else
                {
                    SendCodeButton.Content = $"重新发送({_countdownSeconds}s)";
                }
            };
            _countdownTimer.Start();
        }

        /// <summary>
        /// Validation failures here set only the text and not Foreground, so their message keeps
        /// the colour of the last request's outcome.
        /// </summary>
        private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
        {
            string username = FpUsernameTextBox.Text.Trim();
            string email = FpEmailTextBox.Text.Trim();

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email))
            {
                StatusText.Text = "请填写用户名和邮箱";
                return;
            }

            if (!EmailRegex.IsMatch(email))
            {
                StatusText.Text = "邮箱格式不正确";
                return;
            }

            // Disabling before the await stops a second click from sending a duplicate request. On
            // success the button stays disabled and StartCountdown takes over; every failure path
            // below re-enables it.
            SendCodeButton.IsEnabled = false;
            StatusText.Text = "发送中...";
            StatusText.Foreground = new SolidColorBrush(Colors.Gray);

            try
            {
                var response = await _apiClient.ForgotPasswordAsync(username, email);
                if (response.Success)
                {
                    StatusText.Text = "验证码已发送到您的邮箱";
                    StatusText.Foreground = new SolidColorBrush(Colors.Green);
                    // 切换到第二步
                    FpStep1Panel.Visibility = Visibility.Collapsed;
                    // The username box is not cleared, and ResetPasswordButton_Click reads it as
                    // step two's username.
                    StartCountdown();
                    Logger.Info($"发送验证码: {username}");
                }
                else
                {
                    StatusText.Text = response.Message ?? "发送失败，请稍后重试";
                    StatusText.Foreground = new SolidColorBrush(Colors.Red);
                    SendCodeButton.IsEnabled = true;
                }
            }
            catch (Exception)
            {
                StatusText.Text = "连接服务器失败，请检查网络";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
                SendCodeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Step two sends the step-one username, the code and the new password; the email is not
        /// sent again. An empty confirmation is not tested on its own because the mismatch check
        /// already rejects it whenever the new password is non-empty.
        /// </summary>
        private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            string username = FpUsernameTextBox.Text.Trim();
            string code = FpCodeTextBox.Text.Trim();
            string newPassword = FpNewPasswordBox.Password;
            string confirmPassword = FpConfirmPasswordBox.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(newPassword))
            {
                StatusText.Text = "请填写所有必填项";
                return;
            }

            if (newPassword != confirmPassword)
            {
                StatusText.Text = "两次输入的密码不一致";
                return;
            }

            // Length counts UTF-16 chars inclusively, so a 4-char password passes and a 33-char
            // one is rejected.
            if (newPassword.Length < 4 || newPassword.Length > 32)
            {
                StatusText.Text = "密码长度必须为4-32个字符";
                return;
            }

            ResetPasswordButton.IsEnabled = false;
            StatusText.Text = "重置中...";
            StatusText.Foreground = new SolidColorBrush(Colors.Gray);

            try
            {
                var response = await _apiClient.ResetPasswordAsync(username, code, newPassword);
                if (response.Success)
                {
                    StatusText.Text = "密码重置成功！";
                    StatusText.Foreground = new SolidColorBrush(Colors.Green);
                    // The code and password boxes are cleared on success, but the username and any
                    // running countdown are left as they are.
                    FpCodeTextBox.Text = "";
                    FpNewPasswordBox.Password = "";
                    FpConfirmPasswordBox.Password = "";
                    Logger.Info($"密码重置成功: {username}");
                }
                else
                {
                    StatusText.Text = response.Message ?? "重置失败，请稍后重试";
                    StatusText.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception)
            {
                StatusText.Text = "连接服务器失败，请检查网络";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
            }
            finally
            {
                // Unlike the send button, this one is re-enabled on every outcome, because no
                // countdown governs it.
                ResetPasswordButton.IsEnabled = true;
            }
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            string username = RegUsernameTextBox.Text.Trim();
            string password = RegPasswordBox.Password;
            string confirmPassword = RegConfirmPasswordBox.Password;
            string email = RegEmailTextBox.Text.Trim();

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                StatusText.Text = "请填写用户名和密码";
                return;
            }

            if (password != confirmPassword)
            {
                StatusText.Text = "两次输入的密码不一致";
                return;
            }

            // Length is checked before the character rule, so a 2-char name gets the length
            // message even when its characters are valid. A 3-char CJK name passes both checks,
            // since each of those ideographs is one char.
            if (username.Length < 3 || username.Length > 16)
            {
                StatusText.Text = "用户名长度必须为3-16个字符";
                return;
            }

            if (!UsernameRegex.IsMatch(username))
            {
                StatusText.Text = "用户名只能包含字母、数字、下划线和中文";
                return;
            }

            if (password.Length < 4 || password.Length > 32)
            {
                StatusText.Text = "密码长度必须为4-32个字符";
                return;
            }

            // The email is optional. An empty one skips the format check, and a non-empty one must
            // match EmailRegex.
            if (!string.IsNullOrEmpty(email) && !EmailRegex.IsMatch(email))
            {
                StatusText.Text = "邮箱格式不正确";
                return;
            }

            // 邮箱为空时警告
            if (string.IsNullOrEmpty(email))
            {
                var confirm = MessageBox.Show(
                    "未填写邮箱将无法使用找回密码功能，确定继续？",
                    "提示",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                // Any answer other than Yes returns before the button is disabled, so no request
                // is made.
                if (confirm != MessageBoxResult.Yes)
                    return;
            }

            RegisterButton.IsEnabled = false;
            StatusText.Text = "注册中...";
            StatusText.Foreground = new SolidColorBrush(Colors.Gray);

            try
            {
                // The email is passed even when empty, which the user has just confirmed.
                var response = await _apiClient.RegisterAsync(username, password, email);
                if (response.Success)
                {
                    StatusText.Text = "注册成功！";
                    StatusText.Foreground = new SolidColorBrush(Colors.Green);
                    // All four fields are cleared so that the form is ready for another account.
                    RegUsernameTextBox.Text = "";
                    RegPasswordBox.Password = "";
                    RegConfirmPasswordBox.Password = "";
                    RegEmailTextBox.Text = "";
                    Logger.Info($"注册成功: {username}");
                }
                else
                {
                    StatusText.Text = response.Message ?? "注册失败，请稍后重试";
                    StatusText.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception)
            {
                StatusText.Text = "连接服务器失败，请检查网络";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
            }
            finally
            {
                RegisterButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The old password is only checked for emptiness here; whether it is correct is decided by
        /// the server response. After that come the confirmation match and the same 4–32 length
        /// rule as the other forms.
        /// </summary>
        private async void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            string username = CpUsernameTextBox.Text.Trim();
            string oldPassword = CpOldPasswordBox.Password;
            string newPassword = CpNewPasswordBox.Password;
            string confirmPassword = CpConfirmPasswordBox.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(oldPassword) || string.IsNullOrEmpty(newPassword))
            {
                StatusText.Text = "请填写所有必填项";
                return;
            }

            if (newPassword != confirmPassword)
            {
                StatusText.Text = "两次输入的新密码不一致";
                return;
            }

            if (newPassword.Length < 4 || newPassword.Length > 32)
            {
                StatusText.Text = "新密码长度必须为4-32个字符";
                return;
            }

            ChangePasswordButton.IsEnabled = false;
            StatusText.Text = "修改中...";
            StatusText.Foreground = new SolidColorBrush(Colors.Gray);

            try
            {
                var response = await _apiClient.ChangePasswordAsync(username, oldPassword, newPassword);
                if (response.Success)
                {
                    StatusText.Text = "密码修改成功！";
                    StatusText.Foreground = new SolidColorBrush(Colors.Green);
                    // The username is kept on success; only the three password boxes are cleared.
                    CpOldPasswordBox.Password = "";
                    CpNewPasswordBox.Password = "";
                    CpConfirmPasswordBox.Password = "";
                    Logger.Info($"密码修改成功: {username}");
                }
                else
                {
                    StatusText.Text = response.Message ?? "修改失败，请稍后重试";
                    StatusText.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            catch (Exception)
            {
                StatusText.Text = "连接服务器失败，请检查网络";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
            }
            finally
            {
                // The button is re-enabled whether the change succeeded, was refused or threw.
                ChangePasswordButton.IsEnabled = true;
            }
        }
    }
}
