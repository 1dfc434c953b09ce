/*
 * Shows the addons that AddonManager.GetAddons finds under the path given to the constructor as a
 * list of check boxes, and lets the user enable or disable each one. LoadAddons runs once from the
 * constructor: it replaces _addons and rebuilds AddonListPanel from it. Each check box carries its
 * AddonInfo in Tag. AddonCheckBox_Changed reads that Tag back, calls AddonManager.ToggleAddon and
 * reports the outcome in StatusText. The remaining handlers close, minimize and drag the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CymeLia
{
    public partial class AddonWindow : Window
    {
        private readonly string _wowPath;
        /// <summary>
        /// Starts empty so it is never null, and is replaced as a whole by each LoadAddons call.
        /// </summary>
        private List<AddonInfo> _addons = new();

        public AddonWindow(string wowPath)
        {
            // Must run before LoadAddons, which uses AddonListPanel, an element that
            // InitializeComponent sets up.
            InitializeComponent();
            _wowPath = wowPath;
            LoadAddons();
        }

        private void LoadAddons()
        {
            _addons = AddonManager.GetAddons(_wowPath);
            // Clearing first lets LoadAddons rebuild the list without stacking a second copy of
            // every row.
            AddonListPanel.Children.Clear();

            foreach (var addon in _addons)
            {
                var border = new Border
                {
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8B7355")),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 0, 5),
                    Padding = new Thickness(10, 5, 10, 5)
                };

                var sp = new StackPanel();

                // Tag holds the AddonInfo, so the single shared change handler can tell which
                // addon a box stands for.
                var checkBox = new CheckBox
                {
                    IsChecked = addon.IsEnabled,
                    Tag = addon
                };
                var nameText = new TextBlock
                {
                    FontWeight = FontWeights.Bold,
                    FontSize = 14
                };
                // The name is built from one Run per segment, so each part of a name can carry its
                // own color.
                foreach (var seg in addon.NameSegments)
                {
                    var run = new Run(seg.Text);
                    // A segment without a color keeps the foreground it inherits from the
                    // TextBlock.
                    if (!string.IsNullOrEmpty(seg.ColorHex))
                    {
                        try
                        {
                            run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(seg.ColorHex));
                        }
                        catch
                        {
                            // A ColorHex that ColorConverter cannot parse falls back to a fixed
                            // color instead of throwing out of LoadAddons.
                            run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE0C080"));
                        }
                    }
                    nameText.Inlines.Add(run);
                }
                checkBox.Content = nameText;
                // IsChecked was set in the initializer before these handlers were attached, so
                // building the list triggers no toggle.
                checkBox.Checked += AddonCheckBox_Changed;
                checkBox.Unchecked += AddonCheckBox_Changed;
                sp.Children.Add(checkBox);

                // Example: Version "1.2", Author "X" and Description "D" give "v1.2 - X | D".
                // Author alone gives " - X" with its leading space, and Description alone gets no
                // separator.
                var descParts = "";
                if (!string.IsNullOrEmpty(addon.Version))
                    descParts += $"v{addon.Version}";
                if (!string.IsNullOrEmpty(addon.Author))
                    descParts += $" - {addon.Author}";
                if (!string.IsNullOrEmpty(addon.Description))
                    descParts += (descParts.Length > 0 ? " | " : "") + addon.Description;

                if (!string.IsNullOrEmpty(descParts))
                {
                    var desc = new TextBlock
                    {
                        Text = descParts,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8B7355")),
                        FontSize = 11,
                        Margin = new Thickness(20, 2, 0, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    sp.Children.Add(desc);
                }

                border.Child = sp;
                AddonListPanel.Children.Add(border);
            }

            // With no addons the panel would be blank, so a centered notice is shown instead.
            if (_addons.Count == 0)
            {
                var noAddons = new TextBlock
                {
                    Text = "未找到插件目录或插件为空",
                    Foreground = new SolidColorBrush(Colors.Gray),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 0),
                    FontSize = 14
                };
                AddonListPanel.Children.Add(noAddons);
            }

            Logger.Info($"加载插件列表: {_addons.Count} 个插件");
        }

        private void AddonCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            var addon = cb?.Tag as AddonInfo;
            // This also returns during the failure reset below, when Tag is briefly null.
            if (addon == null) return;

            // The status text reads addon.IsEnabled after the call, so it shows whatever state
            // ToggleAddon left.
            if (AddonManager.ToggleAddon(addon))
            {
                StatusText.Text = $"{addon.Name} 已{(addon.IsEnabled ? "启用" : "禁用")}";
                StatusText.Foreground = new SolidColorBrush(Colors.Green);
                Logger.Info($"插件 {(addon.IsEnabled ? "启用" : "禁用")}: {addon.Name}");
            }
            else
            {
                StatusText.Text = $"操作失败: {addon.Name}";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
                // The failed toggle left addon.IsEnabled as it was: put the box back to it, with
                // Tag cleared so this handler returns at once instead of toggling again.
                cb!.Tag = null;
                cb.IsChecked = addon.IsEnabled;
                cb.Tag = addon;
                Logger.Error($"插件操作失败: {addon.Name}");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down, so other buttons are ignored.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }
    }
}
