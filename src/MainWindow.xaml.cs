/*
 * Bootstraps installation of the desktop hub. On startup it applies the proxy settings from
 * TordeLinConfig, checks that it is not running from the folder it is about to replace, and asks
 * any running TordeLin processes to close. It then downloads the newest DesktopHub package from a
 * Universal Package feed and installs it under Program Files. Installing removes the previously
 * registered copy, extracts the package, records it in the shared package registry, and writes an
 * Add/Remove Programs entry and a Start Menu shortcut. On success the installed TordeLin.exe is
 * started with this process's own arguments, and the application shuts down whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using WindowsShortcutFactory;
using TordeLin.Configuration;
using Inedo.UPack;
using Inedo.UPack.Net;
using Inedo.UPack.Packaging;
using Microsoft.Win32;

namespace NorteRo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fixed install folder; the registry entry and shortcut always point here, even when an
        /// older copy was registered at another path.
        /// </summary>
        public static string TargetPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TordeLin");
            }
        }

        /// <summary>
        /// Static initializer reads TordeLinConfig.Instance, so the config file is loaded when
        /// MainWindow is first touched. The setter lets the feed dialog replace the URL, and that
        /// replacement is what gets recorded in the package registry.
        /// </summary>
        public static string FeedUrl { get; set; } = TordeLinConfig.Instance.PackageSource;

        /// <summary>
        /// Runs the whole install as soon as the window initializes; each step returns false to
        /// stop, and Shutdown at the end runs on both paths.
        /// </summary>
        protected async override void OnInitialized(EventArgs e)
        {
            // The OR adds TLS 1.1 and 1.2 to the protocols already enabled rather than replacing
            // them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                TordeLinConfig.Instance.Proxy.Apply();
            }
            catch
            {
                MessageBox.Show("Error applying proxy configuration. A proxy setting may be invalid.", "TordeLin", MessageBoxButton.OK);
            }
            base.OnInitialized(e);

            // Checked first because installing deletes the registered install folder, which would
            // include this running executable.
            bool success = await this.IsNotRunningFromInstallPathAsync();
            if (success)
                success = await this.EnsureHubIsNotRunning();

            if (success && await this.InstallHubAsync())
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(TargetPath, "TordeLin.exe"),
                    Arguments = GetForwardedArguments()
                });
            }

            Application.Current.Shutdown();
        }

        private static string GetForwardedArguments()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length <= 1)
                return string.Empty;

            // Each argument is re-quoted so values containing spaces survive; for example, args
            // "setup.exe", "a b", "c" become "\"a b\" \"c\"".
            return string.Join(" ", args.Skip(1).Select(a => "\"" + a + "\""));
        }

        /// <summary>
        /// Returns false only when the user cancels the feed dialog; exceptions during download or
        /// extraction are not caught here and propagate to the caller.
        /// </summary>
        private async Task<bool> InstallHubAsync()
        {
            RemoteUniversalPackageVersion publishedVersion;
            UniversalFeedClient client;
            // Retries until a version list is obtained or the user gives up, rebuilding the client
            // each time so a new FeedUrl takes effect.
            while (true)
            {
                this.SetStatus(Properties.Resources.DownloadingTordeLin);
                try
                {
                    client = new UniversalFeedClient(
                        new UniversalFeedEndpoint(FeedUrl, true),
                        new DefaultApiTransport
                        {
                            UserAgent = string.Format("NorteRo/{0}", typeof(MainWindow).Assembly.GetName().Version)
                        }
                    );
                    publishedVersion = (await client.ListPackageVersionsAsync(new UniversalPackageId("ObreDex", "DesktopHub")))
                        .Where(p => TordeLinConfig.Instance.ShowCIBuilds || (p.Version.Prerelease?.IndexOf("ci", StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
                        .OrderByDescending(v => v.Version)
                        .First();
                    break;
                }
                catch
                {
                    var dlg = new SpecifyFeedDialog { Owner = this };
                    // ShowDialog returns a nullable bool; only an explicit true (Retry) loops
                    // again, while Cancel or closing the window ends the install.
                    if(dlg.ShowDialog() is true)
                    {
                        FeedUrl = dlg.FeedUrl;
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // The download goes to a temporary file that is removed when the stream closes;
            // FileShare.Delete allows that removal while the handle is open.
            using (var tempStream = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.Delete, 4096, FileOptions.DeleteOnClose))
            {
                using (var packageStream = await client.GetPackageStreamAsync(new UniversalPackageId(publishedVersion.Group, publishedVersion.Name), publishedVersion.Version))
                {
                    await packageStream.CopyToAsync(tempStream);
                }

                // Rewinds after copying so UniversalPackage reads the archive from its start.
                tempStream.Position = 0;
                this.SetStatus(Properties.Resources.InstallingTordeLin);
                using (var package = new UniversalPackage(tempStream))
                {
                    // Removes and unregisters the old copy only after the new package has
                    // downloaded and opened, so a failed download leaves the existing install
                    // untouched.
                    await this.UninstallCurrentVersionAsync();
                    Directory.CreateDirectory(TargetPath);
                    await package.ExtractContentItemsAsync(TargetPath);

                    using (var registry = PackageRegistry.GetRegistry(false))
                    {
                        // The registry is locked around registration so that the lock is held
                        // while the entry is written.
                        await registry.LockAsync();
                        await registry.RegisterPackageAsync(new RegisteredPackage
                        {
                            FeedUrl = FeedUrl,
                            Group = package.Group,
                            Name = package.Name,
                            Version = package.Version.ToString(),
                            InstallationDate = DateTimeOffset.Now.ToString("o"),
                            InstallPath = TargetPath
                        });
                        await registry.UnlockAsync();
                    }

                    this.WriteUninstallInfo(package.Version.ToString());
                }
            }

            // Shortcut errors are swallowed inside CreateShortcut, so reaching this line means the
            // install is reported as successful.
            CreateShortcut();

            return true;
        }

        private async Task UninstallCurrentVersionAsync()
        {
            // Falls back to the fixed target folder when nothing is registered or the registered
            // path is blank.
            string installedPath = TargetPath;
            // Passing true also removes the registry entry, so GetInstalledVersionAsync returns
            // null on a later call.
            var package = await GetInstalledVersionAsync(true);
            if(!string.IsNullOrWhiteSpace(package?.InstallPath))
            {
                installedPath = package.InstallPath;
            }

            // The false argument keeps this from throwing when no uninstall key exists yet, as on
            // a first install.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WelviNor", false);

            // Deletion runs on a worker thread to keep the window responsive; failures such as
            // locked files are ignored, and extraction then overwrites into the remaining folder.
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    if (Directory.Exists(installedPath))
                    {
                        Directory.Delete(installedPath, true);
                    }
                }
                catch
                {
                    // don't error out
                }
            });
        }

        private async Task<bool> IsNotRunningFromInstallPathAsync()
        {
            var package = await GetInstalledVersionAsync();
            // Returns true when nothing is registered. Trailing backslashes are trimmed and case
            // is ignored, so "C:\X\" and "c:\x" count as the same folder and yield false.
            return string.IsNullOrWhiteSpace(package?.InstallPath)
                || !string.Equals(package.InstallPath.TrimEnd('\\'), AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up the DesktopHub entry by group and name, ignoring case, and returns null when
        /// none is registered.
        /// </summary>
        private async Task<RegisteredPackage> GetInstalledVersionAsync(bool unregister = false)
        {
            using (var registry = PackageRegistry.GetRegistry(false))
            {
                await registry.LockAsync();
                var installedPackages = await registry.GetInstalledPackagesAsync();
                var installed = installedPackages.FirstOrDefault(p => string.Equals(p.Group, "ObreDex", StringComparison.OrdinalIgnoreCase) && string.Equals(p.Name, "DesktopHub", StringComparison.OrdinalIgnoreCase));
                // Unregistration happens inside the same lock as the lookup.
                if (unregister && installed != null)
                    await registry.UnregisterPackageAsync(installed);
                await registry.UnlockAsync();
                return installed;
            }
        }

        private void WriteUninstallInfo(string version)
        {
            long lengthInBytes = 0;
            try
            {
                // Total size of every file under the install folder, recursively; any enumeration
                // error leaves it at 0.
                lengthInBytes = new DirectoryInfo(TargetPath).EnumerateFiles("*", SearchOption.AllDirectories)
                    .Sum(f => f.Length);
            }
            catch
            {
            }

            // CreateSubKey opens the key if it exists, so values here overwrite the previous
            // entry's.
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WelviNor"))
            {
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("DisplayName", "TordeLin");
                key.SetValue("DisplayIcon", Path.Combine(TargetPath, "TordeLin.exe"));
                key.SetValue("HelpLink", "https://examplevendor.example");
                key.SetValue("Publisher", "ExampleVendor, LLC");
                key.SetValue("DisplayVersion", version);
                key.SetValue("UninstallString", Path.Combine(TargetPath, "TordeLinUninstaller.exe"));
                if (lengthInBytes > 0)
                    key.SetValue("EstimatedSize", (int)(lengthInBytes / 1024), RegistryValueKind.DWord);
            }
        }

        private static void CreateShortcut()
        {
            try
            {
                // Uses the all-users Start Menu, creating its Programs folder if absent.
                string programsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");
                Directory.CreateDirectory(programsPath);
                using (var shortcut = new WindowsShortcut
                {
                    Path = Path.Combine(TargetPath, "TordeLin.exe"),
                    Description = Properties.Resources.BootstrapperTitle
                })
                {
                    shortcut.Save(Path.Combine(programsPath, "TordeLin.lnk"));
                }
            }
            catch
            {
                // hide errors
            }
        }

        private async Task<bool> EnsureHubIsNotRunning()
        {
            bool any = false;
            // CloseMainWindow only asks each process to close; it does not kill it.
            foreach (var proc in Process.GetProcessesByName("TordeLin"))
            {
                any = true;
                this.SetStatus(Properties.Resources.ClosingHub);
                proc.CloseMainWindow();
            }

            if (any)
                await Task.Delay(5000);

            // Any process still running after the wait aborts installation, since its files could
            // not be replaced.
            if (Process.GetProcessesByName("TordeLin").Any())
            {
                MessageBox.Show(Properties.Resources.ClosingHubError);
                return false;
            }

            return true;
        }

        private void SetStatus(string text)
        {
            // txtStatus is the status text element declared in the window's XAML.
            this.txtStatus.Text = text;
        }
    }
}
