/*
 * Runs a recharge window: it lists local character folders and server packages, then creates an
 * order for the chosen pair and waits for payment. The constructor fills the character list
 * synchronously but starts package loading without awaiting it, so package tags and `_packages`
 * appear later. A package click stores the package id. The recharge button validates the character
 * against the server, creates an order and opens its payment URL. It then starts a timer that
 * polls the order until the server reports it paid. `_currentOrderNo` and `_orderStatusTimer` are
 * shared by the poll, cancel and close paths, and each of these stops the timer or clears the
 * order number to end polling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CymeLia
{
    public partial class TokenRechargeWindow : Window
    {
        private readonly string _wowPath;
        private readonly AppConfig _config;
        /// <summary>
        /// Stays null until a non-empty package list arrives, so package clicks before then do
        /// nothing; each tag's `Tag` is an index into this list.
        /// </summary>
        private List<PackageResponse>? _packages;
        /// <summary>
        /// Null until a package is clicked; the recharge button refuses to proceed while it has no
        /// value.
        /// </summary>
        private uint? _selectedPackageId;
        private System.Windows.Threading.DispatcherTimer? _orderStatusTimer;
        /// <summary>
        /// Order being polled; clearing it makes any later timer tick return immediately.
        /// </summary>
        private string? _currentOrderNo;

        /// <summary>
        /// Hooked to `PreviewMouseLeftButtonDown`, so it runs before the radio button's own click
        /// handling and checks it explicitly. It then copies the package's price and total tokens
        /// into the summary. For example, `TokenAmount` 100 with `BonusTokens` 20 shows 120 and
        /// reveals the bonus line, while a bonus of 0 hides it.
        /// </summary>
        private void Package_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is RadioButton radioButton && radioButton.Tag is int index && _packages != null)
            {
                radioButton.IsChecked = true;
                // Guards against a stale tag if `_packages` was replaced by a shorter list.
                if (index >= 0 && index < _packages.Count)
                {
                    var package = _packages[index];
                    _selectedPackageId = package.Id;
                    AmountDisplay.Text = package.Price.ToString("F2");
                    int totalTokens = package.TokenAmount + package.BonusTokens;
                    TokenDisplay.Text = totalTokens.ToString();
                    if (package.BonusTokens > 0)
                    {
                        BonusDisplay.Text = $"⚡ 赠送 {package.BonusTokens} 代币";
                        BonusDisplay.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        BonusDisplay.Visibility = Visibility.Collapsed;
                    }
                    Logger.Info($"选择套餐: {package.Name}, 价格: ¥{package.Price}, 代币: {totalTokens} (基础{package.TokenAmount}+赠送{package.BonusTokens})");
                }
            }
        }

        /// <summary>
        /// Characters load before this constructor returns, but `LoadPackages` is async void and
        /// finishes after the window is already shown.
        /// </summary>
        public TokenRechargeWindow(string wowPath, AppConfig config)
        {
            InitializeComponent();
            _wowPath = wowPath;
            _config = config;
            LoadCharacters();
            LoadPackages();
        }

        /// <summary>
        /// Preselects the first (alphabetically sorted) character; with none found, the combo box
        /// stays empty and the hint tells the user instead.
        /// </summary>
        private void LoadCharacters()
        {
            var characters = GetCharactersFromWTF();
            if (characters.Count > 0)
            {
                CharacterComboBox.ItemsSource = characters;
                CharacterComboBox.SelectedIndex = 0;
                CharacterHint.Visibility = Visibility.Collapsed;
            }
            else
            {
                CharacterHint.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Walks three directory levels under `WTF/Account` (account, realm, character) and skips
        /// any folder named `SavedVariables`, case-insensitively, at each level. The last level's
        /// folder names become character names.
        /// </summary>
        private List<string> GetCharactersFromWTF()
        {
            var characters = new List<string>();

            try
            {
                string accountPath = Path.Combine(_wowPath, "WTF", "Account");
                if (!Directory.Exists(accountPath))
                {
                    Logger.Warning("WTF/Account 目录不存在");
                    return characters;
                }

                foreach (var accountDir in Directory.GetDirectories(accountPath))
                {
                    if (Path.GetFileName(accountDir).Equals("SavedVariables", StringComparison.OrdinalIgnoreCase))
                        continue;

                    foreach (var realmDir in Directory.GetDirectories(accountDir))
                    {
                        if (Path.GetFileName(realmDir).Equals("SavedVariables", StringComparison.OrdinalIgnoreCase))
                            continue;

                        foreach (var charDir in Directory.GetDirectories(realmDir))
                        {
                            string charName = Path.GetFileName(charDir);
                            if (charName.Equals("SavedVariables", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // The same character name under two realms or accounts is listed once,
                            // so the name alone is what gets sent to the server.
                            if (!characters.Contains(charName))
                            {
                                characters.Add(charName);
                            }
                        }
                    }
                }

                // Sorting uses the default string comparer. If an exception is thrown during the
                // walk, this line is skipped and the partly filled, unsorted list is returned.
                characters.Sort();
                Logger.Info($"从 WTF 目录读取到 {characters.Count} 个角色");
            }
            catch (Exception ex)
            {
                Logger.Error($"读取角色列表失败: {ex.Message}");
            }

            return characters;
        }

        /// <summary>
        /// Fetches packages and builds one radio-button tag per package. On an empty result or an
        /// exception, the existing tags and `_packages` are left untouched and only the no-package
        /// hint is shown.
        /// </summary>
        private async void LoadPackages()
        {
            try
            {
                var apiClient = new ApiClient(_config.GetApiUrl(), _config.ApiSecret);
                var packages = await apiClient.GetPackagesAsync();

                if (packages != null && packages.Count > 0)
                {
                    _packages = packages;
                    PackagePanel.Children.Clear();

                    // The tag index is incremented in step with the loop, so it always equals the
                    // package's position in `_packages` and `Package_MouseDown` can index straight
                    // into it.
                    int index = 0;
                    foreach (var package in packages)
                    {
                        var radioButton = new RadioButton
                        {
                            GroupName = "Packages",
                            Style = (Style)FindResource("PackageTagStyle"),
                            Tag = index
                        };

                        var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };

                        var nameText = new TextBlock
                        {
                            Text = package.Name,
                            FontSize = 13,
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFD700")),
                            FontFamily = new FontFamily("Times New Roman"),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        stackPanel.Children.Add(nameText);

                        var priceText = new TextBlock
                        {
                            Text = $" ¥{package.Price:F0}",
                            FontSize = 11,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8B7355")),
                            FontFamily = new FontFamily("Times New Roman"),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        stackPanel.Children.Add(priceText);

                        if (package.BonusTokens > 0)
                        {
                            var bonusText = new TextBlock
                            {
                                Text = $" +{package.BonusTokens}",
                                FontSize = 11,
                                Foreground = new SolidColorBrush(Colors.LimeGreen),
                                FontFamily = new FontFamily("Times New Roman"),
                                VerticalAlignment = VerticalAlignment.Center
                            };
                            stackPanel.Children.Add(bonusText);
                        }

                        radioButton.Content = stackPanel;

                        // Previewing the press lets the selection update even though the styled
                        // content might otherwise handle the click.
                        radioButton.PreviewMouseLeftButtonDown += Package_MouseDown;
                        PackagePanel.Children.Add(radioButton);
                        index++;
                    }

                    NoPackageHint.Visibility = Visibility.Collapsed;
                    Logger.Info($"加载 {packages.Count} 个充值套餐");
                }
                else
                {
                    NoPackageHint.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                NoPackageHint.Visibility = Visibility.Visible;
                Logger.Error($"加载充值套餐失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks run in a fixed order: package chosen, character chosen, character exists on the
        /// server, server has packages. Only then is an order created. Every failure path
        /// re-enables the button, because it is disabled before the first await.
        /// </summary>
        private async void RechargeButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_selectedPackageId.HasValue)
            {
                StatusText.Text = "请选择充电套餐";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
                return;
            }

            string character = CharacterComboBox.SelectedItem as string ?? "";

            if (string.IsNullOrEmpty(character))
            {
                StatusText.Text = "请选择角色";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
                return;
            }

            RechargeButton.IsEnabled = false;
            StatusText.Text = "正在验证角色...";
            StatusText.Foreground = new SolidColorBrush(Colors.Gray);

            try
            {
                var apiClient = new ApiClient(_config.GetApiUrl(), _config.ApiSecret);

                var characterExists = await apiClient.CheckCharacterExistsAsync(character);
                // Comparing with `false` means only an explicit false result stops here.
                if (characterExists == false)
                {
                    StatusText.Text = "服务器上不存在这个角色";
                    StatusText.Foreground = new SolidColorBrush(Colors.Red);
                    RechargeButton.IsEnabled = true;
                    return;
                }

                // Packages are fetched again only to confirm that payment is currently offered;
                // the returned list is not used to refresh the tags.
                var packages = await apiClient.GetPackagesAsync();
                if (packages == null || packages.Count == 0)
                {
                    StatusText.Text = "支付功能暂未开放，请联系管理员";
                    StatusText.Foreground = new SolidColorBrush(Colors.Red);
                    RechargeButton.IsEnabled = true;
                    return;
                }

                StatusText.Text = "正在创建订单...";

                // The call returns a result and an error message. Success requires both a result
                // and a non-empty payment URL; otherwise the error message, or a default text, is
                // shown.
                var (orderResult, errorMessage) = await apiClient.CreateOrderAsync(character, _selectedPackageId.Value);

                if (orderResult != null && !string.IsNullOrEmpty(orderResult.PaymentUrl))
                {
                    _currentOrderNo = orderResult.OrderNo;

                    try
                    {
                        // `UseShellExecute` hands the URL to the system's default handler,
                        // normally the browser.
                        Process.Start(new ProcessStartInfo(orderResult.PaymentUrl)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch (Exception browserEx)
                    {
                        StatusText.Text = $"无法打开浏览器: {browserEx.Message}";
                        StatusText.Foreground = new SolidColorBrush(Colors.Red);
                        RechargeButton.IsEnabled = true;
                        return;
                    }

                    StatusText.Text = "订单已创建，请在浏览器中完成支付";
                    StatusText.Foreground = new SolidColorBrush(Colors.Green);

                    WaitingPanel.Visibility = Visibility.Visible;
                    // The button is hidden rather than disabled so the waiting panel replaces it
                    // until payment succeeds or is cancelled.
                    RechargeButton.Visibility = Visibility.Collapsed;

                    StartOrderStatusPolling();
                    Logger.Info($"订单创建成功: {orderResult.OrderNo}");
                }
                else
                {
                    StatusText.Text = errorMessage ?? "创建订单失败，支付功能可能未配置";
                    StatusText.Foreground = new SolidColorBrush(Colors.Red);
                    RechargeButton.IsEnabled = true;
                    Logger.Warning($"创建订单失败: {errorMessage}");
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"创建订单失败: {ex.Message}";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
                RechargeButton.IsEnabled = true;
                Logger.Error($"创建订单异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops any previous timer before creating a new one, so only one poll loop runs at a
        /// time. `DispatcherTimer` ticks on the UI thread, which lets the handler update controls
        /// directly.
        /// </summary>
        private void StartOrderStatusPolling()
        {
            _orderStatusTimer?.Stop();
            _orderStatusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _orderStatusTimer.Tick += async (s, e) =>
            {
                // After success or cancel clears the order number, ticks already queued do
                // nothing.
                if (string.IsNullOrEmpty(_currentOrderNo)) return;
                try
                {
                    var apiClient = new ApiClient(_config.GetApiUrl(), _config.ApiSecret);
                    var status = await apiClient.GetOrderStatusAsync(_currentOrderNo);
                    // The comparison is exact and case-sensitive. Any other status, including a
                    // null result, leaves the timer running, so polling continues every 3 seconds.
                    if (status == "PAID" || status == "COMPLETED")
                    {
                        _orderStatusTimer.Stop();
                        WaitingPanel.Visibility = Visibility.Collapsed;
                        RechargeButton.Visibility = Visibility.Visible;
                        RechargeButton.IsEnabled = true;
                        StatusText.Text = "支付成功！电量已充入角色账户";
                        StatusText.Foreground = new SolidColorBrush(Colors.Green);
                        Logger.Info($"支付成功: {_currentOrderNo}");
                        _currentOrderNo = null;
                    }
                }
                catch
                {
                }
            };
            _orderStatusTimer.Start();
        }

        /// <summary>
        /// Resets only local state: the timer stops and the order number is dropped. No request is
        /// sent to the server from here.
        /// </summary>
        private void CancelPaymentButton_Click(object sender, RoutedEventArgs e)
        {
            _orderStatusTimer?.Stop();
            _currentOrderNo = null;
            WaitingPanel.Visibility = Visibility.Collapsed;
            RechargeButton.Visibility = Visibility.Visible;
            RechargeButton.IsEnabled = true;
            StatusText.Text = "已取消支付";
            StatusText.Foreground = new SolidColorBrush(Colors.Gray);
        }

        /// <summary>
        /// Lets the borderless window be dragged from any non-interactive area. The loop walks up
        /// the visual tree from the clicked element and stops at the first control of the listed
        /// kinds, or at the root, where `GetParent` returns null.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject currentElement)
            {
                bool isInteractiveElement = false;

                while (currentElement != null)
                {
                    // `RadioButton` is included so clicks on package tags select a package instead
                    // of starting a drag.
                    if (currentElement is Button ||
                        currentElement is TextBox ||
                        currentElement is PasswordBox ||
                        currentElement is ComboBox ||
                        currentElement is ComboBoxItem ||
                        currentElement is System.Windows.Controls.Primitives.ScrollBar ||
                        currentElement is Slider ||
                        currentElement is RadioButton)
                    {
                        isInteractiveElement = true;
                        break;
                    }

                    currentElement = VisualTreeHelper.GetParent(currentElement);
                }

                if (!isInteractiveElement)
                {
                    this.DragMove();
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer first keeps ticks from updating controls after the window has
            // closed.
            _orderStatusTimer?.Stop();
            this.Close();
        }
    }
}
