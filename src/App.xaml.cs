using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Reflection;

namespace ObnoRo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Only the temp copy is started with "no-copy". Without this argument every launch
            // would copy itself again and never open the main window.
            if (e.Args.Length > 0 && e.Args[0] == "no-copy")
            {
                StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
            }
            else
            {
                //to avoid "file used by other process" copies itself and run the new copy
                string newPath = Path.Combine(Path.GetTempPath(), "ObnoRo.exe");
                // Overwrites any earlier temp copy. This throws if a previous copy is still
                // running from that path.
                File.Copy(Assembly.GetExecutingAssembly().Location, newPath, true);

                Process.Start(newPath, "no-copy");
                this.Shutdown(1);
            }
        }
    }
}
