/*
 * Allows only one running instance through a named mutex. A second launch shows a notice and shuts
 * down, while the first instance releases the mutex and then disposes it on exit.
 */
using System.Threading;
using System.Windows;

namespace CymeLia
{
    public partial class App : Application
    {
        /// <summary>
        /// Set through the out argument of _mutex's static initializer, which runs before OnStartup
        /// first reads this field.
        /// </summary>
        private static bool _createdNew;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (!_createdNew)
            {
                MessageBox.Show("启动器已在运行中", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Only the instance that owns the mutex releases it, because releasing a mutex you do
            // not own throws.
            if (_createdNew)
                _mutex.ReleaseMutex();
            _mutex.Dispose();
            base.OnExit(e);
        }

        private static readonly Mutex _mutex = new Mutex(true, "CymeLia_SingleInstance", out _createdNew);
    }
}
