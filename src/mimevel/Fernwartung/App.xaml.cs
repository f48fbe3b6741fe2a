using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace mimevel.Fernwartung
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            HighDpiAwareness.Enable();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // second half of the self-update: this is the downloaded exe, started with "/update:<path of the old exe>"
            var update = e.Args.FirstOrDefault(x => x.StartsWith("/update:"));
            if (update != null) {
                StartupUri = null;
                ReplaceAndStart(update.Substring("/update:".Length));
                Shutdown();
                return;
            }
            base.OnStartup(e);
        }

        /// <summary>
        /// Copy this exe over the old one, trying again while the old process lets go of the file, then start it
        /// </summary>
        private static void ReplaceAndStart(string oldExePath)
        {
            for (int attempt = 1; ; attempt++) {
                try {
                    File.Copy(Assembly.GetEntryAssembly().Location, oldExePath, true);
                    break;
                }
                catch (IOException) when (attempt < 50) {
                    Thread.Sleep(200);
                }
            }
            Process.Start(oldExePath);
        }
    }
}
