using System.Windows;
using JalveTia;

namespace CyveTro {

    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        /// <summary>
        /// The command line as the Extras the windows read: each argument Key=value sets that key,
        /// e.g. CyveTro.exe DeviceType=Bltstream BltstreamFilename=rec.bltstream "job=Plain FPN".
        /// </summary>
        internal static Extras extras = new Extras();

        protected override void OnStartup(StartupEventArgs e) {
            foreach (string arg in e.Args) {
                int i = arg.IndexOf('=');
                if (i < 1) {
                    MessageBox.Show("Command line parse error: " + arg + " is not Key=value", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    continue;
                }
                extras.set(arg.Substring(0, i), arg.Substring(i + 1));
            }
            base.OnStartup(e);
        }
    }
}
