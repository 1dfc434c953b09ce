/*
 * The launcher's main window. Once it has loaded, it finds the game folder or closes. Its buttons
 * then write the default server address into realmlist.wtf, start the game, clear the cache, or
 * open modal windows for addons, accounts and recharges, passing them the game folder and config.
 * Report puts each outcome in the status bar and the log.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CymeLia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Field initializers run before the constructor body, so config.json is read before
        /// InitializeComponent. The account and recharge windows get this same instance.
        /// </summary>
        private readonly AppConfig _config = AppConfig.Load();
        /// <summary>
        /// Stays "" until Window_Loaded sets it. Every button handler uses this value.
        /// </summary>
        private string _wowPath = "";

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The game folder is looked for once the window is shown, so that closing the window
        /// when none is found ends the launcher.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Automatic detection is tried first and the user is asked only when it gives null;
            // when both give null, the result is "".
            _wowPath = GameHelper.DetectWowPath() ?? GameHelper.SelectWowDirectory() ?? "";
            if (_wowPath == "")
            {
                Logger.Warning("未找到魔兽世界目录，启动器退出");
                MessageBox.Show("未找到 WoW.exe，启动器将关闭", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }
            Logger.Info($"魔兽世界目录: {_wowPath}");
            ShowRealm();
        }

        private void ShowRealm()
        {
            // An empty result means no address could be read, so the button shows placeholder text
            // instead.
            string realm = GameHelper.GetCurrentRealmlist(_wowPath);
            RealmButton.Content = realm == "" ? "未设置服务器地址" : realm;
        }

        /// <summary>
        /// Shows the result in the status bar and logs it; returns the result for chaining.
        /// </summary>
        private bool Report(bool ok, string done, string failed)
        {
            StatusText.Text = ok ? done : failed;
            StatusText.Foreground = new SolidColorBrush(ok ? Colors.Green : Colors.Red);
            if (ok)
                Logger.Info(done);
            else
                Logger.Error(failed);
            return ok;
        }

        private bool WriteRealmlist()
        {
            // Always writes DefaultRealmAddress; the address shown on the button is never written
            // back.
            bool ok = Report(GameHelper.ModifyRealmlist(_wowPath, GameHelper.DefaultRealmAddress),
                $"服务器地址已设为 {GameHelper.DefaultRealmAddress}", "写入 realmlist.wtf 失败");
            // Reads the file again afterwards, so even after a failed write the button shows what
            // is actually on disk.
            ShowRealm();
            return ok;
        }

        private void RealmButton_Click(object sender, RoutedEventArgs e)
        {
            WriteRealmlist();
        }

        private void StartGameButton_Click(object sender, RoutedEventArgs e)
        {
            // The game is started only if the address was written, so it never starts with an old
            // address.
            if (WriteRealmlist())
                Report(GameHelper.LaunchGame(_wowPath), "游戏已启动", "启动游戏失败");
        }

        private void ClearCacheButton_Click(object sender, RoutedEventArgs e)
        {
            Report(GameHelper.ClearCache(_wowPath), "缓存已清理", "清理缓存失败");
        }

        private void AddonButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes, and setting Owner keeps the dialog above
            // this window.
            new AddonWindow(_wowPath) { Owner = this }.ShowDialog();
        }

        private void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            new AccountWindow(_config) { Owner = this }.ShowDialog();
        }

        private void TokenRechargeButton_Click(object sender, RoutedEventArgs e)
        {
            new TokenRechargeWindow(_wowPath, _config) { Owner = this }.ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
