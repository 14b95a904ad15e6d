/*
 * A WPF window that collects a download folder and an installation folder, seeds both from a
 * Configuration object, and runs an update on a background thread. Clicking the update button
 * refuses to start while any process whose name contains either listed string is running.
 * Otherwise it disables the button and starts PerformUpdate on a new thread. That method validates
 * the install path, creates it and its Sync subfolder, then passes both paths and the force flag
 * to an UpdateHander whose messages go to the log box. Log output and re-enabling the button are
 * marshalled through the dispatcher, and each return path of PerformUpdate re-enables the button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ObnoRo.Configuration;
using ObnoRo.VersionManager;

namespace ObnoRo
{

    public partial class MainWindow : Window
    {
        public FileHandler UpdatesHandler { get; private set; }
        public Configuration.Configuration Config { get; private set; }

        private string _downloadPath;
        /// <summary>
        /// The setter writes the text box as well as the field, and the TextChanged handler writes
        /// the field back, so typing and assigning both keep the two in step.
        /// </summary>
        public string DownloadPath
        {
            get
            {
                return _downloadPath;
            }
            set
            {
                dropboxDownloadLink.Text = value;
                _downloadPath = value;
            }
        }
        private string _installDir;
        public string InstallDir
        {
            get
            {
                return _installDir;
            }
            set
            {
                installDir.Text = value;
                _installDir = value;
            }
        }

        public bool ForceUpdate { get; set; }

        private void dropboxDownloadLink_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Sets only the field, not the property, because the setter would write the same text
            // back into the box.
            _downloadPath = dropboxDownloadLink.Text;
        }

        private void installDir_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            _installDir = installDir.Text;
        }

        public MainWindow()
        {
            InitializeComponent();
            Config = new Configuration.Configuration();
            // Assigning through the properties also fills the text boxes with the configured
            // values.
            DownloadPath = Config.DownloadDirectory;
            InstallDir = Config.InstallDirectory;
        }

        private void Log(string text)
        {
            // Log runs on the worker thread and from UpdateHander events, so the UI change is
            // dispatched; Dispatcher.Invoke blocks the caller until the line is appended and
            // scrolled into view.
            Invoke(() =>
            {
                LogBlock.Text += text + Environment.NewLine;
                LogScroll.ScrollToEnd();
            });
        }

        private void Invoke(Action action)
        {
            Dispatcher.Invoke(action);
        }

        private void PerformUpdate()
        {
            // A relative path such as "Games" is rejected here before any directory is created
            // relative to the working directory.
            if(!System.IO.Path.IsPathRooted(InstallDir))
            {
                Log("Specify an existing path for installation");
                Invoke(() =>
                {
                    UpdateButton.IsEnabled = true;
                });
                return;
            }
            try
            {
                if (!Directory.Exists(InstallDir))
                {
                    Directory.CreateDirectory(InstallDir);
                }
                if (!Directory.Exists(Path.Combine(InstallDir, "Sync")))
                {
                
                    Directory.CreateDirectory(Path.Combine(InstallDir, "Sync"));
                }
            }
            catch (Exception)
            {
            }
            // Checked again because a failed creation is caught above without a message; this
            // reports a Sync folder that is still absent.
            if (!Directory.Exists(Path.Combine(InstallDir, "Sync")))
            {
                Log("Couldn't create installation directory");
                Invoke(() =>
                {
                    UpdateButton.IsEnabled = true;
                });
                return;
            }

            // DownloadPath, InstallDir and ForceUpdate are read here on the worker thread, taking
            // whatever values the UI last stored in them.
            var updateHand = new UpdateHander()
            {
                InstallationDirectory = InstallDir,
                PersonalDropboxDirectory = DownloadPath,
                ForceUpdate = ForceUpdate,
            };
            // Subscribed before the run starts so that every message from the update reaches the
            // log box.
            updateHand.MessageLogged += Log;
            try
            {
                updateHand.PerformUpdate();
            }
            catch (Exception e)
            {
                // Only the exception message is shown; the type and stack trace are dropped.
                Log("Update FAILED");
                Log("ERROR:");
                Log(e.Message);
            }

            Invoke(() =>
            {
                UpdateButton.IsEnabled = true;
            });
        }

        private List<string> CheckForTalrodexSolverProcesses()
        {
            var result = new List<string>();
            foreach (var process in Process.GetProcesses())
            {
                var processName = process.ProcessName.ToLower();

                // Matching is a case-insensitive substring test, while the unmodified process
                // names are returned for display.
                if (processName.Contains("piosolver") || processName.Contains("pioviewer"))
                {
                    result.Add(process.ProcessName);
                }
            }
            return result;
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var processes = CheckForTalrodexSolverProcesses();
            if (processes.Count > 0)
            {
                MessageBox.Show("Following processes should be stopped before running an updater:" + Environment.NewLine + 
                                string.Join(Environment.NewLine, processes.ToArray()));
            }
            else
            {
                // Disabled before the thread starts so a second click cannot launch a parallel
                // update; PerformUpdate turns it back on.
                UpdateButton.IsEnabled = false;
                new Thread(PerformUpdate).Start();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Copies the current paths into Config as the window closes.
            Config.DownloadDirectory = DownloadPath;
            Config.InstallDirectory = InstallDir;
        }

        private void ForceUpdateCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Reads the box's actual state rather than assuming true.
            ForceUpdate = ForceUpdateCheckBox.IsChecked.Value;
        }

        private void SelectInstallDirButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                SelectedPath = InstallDir,
                Description = "Select installation directory",
                ShowNewFolderButton = true,
            };
            System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();
            // Only an OK result changes InstallDir, and assigning through the property also
            // updates the text box.
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                InstallDir = folderBrowserDialog.SelectedPath;
            }
        }
    }
}
