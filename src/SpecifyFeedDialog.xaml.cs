/*
 * Dialog shown when the package feed cannot be read, letting the user enter another feed URL and
 * retry or cancel, with a link to troubleshooting help.
 */
using System.Diagnostics;
using System.Windows;

namespace NorteRo
{
    /// <summary>
    /// Interaction logic for SpecifyFeedDialog.xaml
    /// </summary>
    public partial class SpecifyFeedDialog : Window
    {
        public SpecifyFeedDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Surrounding whitespace is trimmed from the entered URL.
        /// </summary>
        public string FeedUrl => this.txtPackageSource.Text.Trim();

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes ShowDialog return true, which the caller treats as retry.
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void TroubleshootingHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute opens the link with the system's default handler.
            using (Process.Start(
                new ProcessStartInfo
                {
                    FileName = "https://docs.examplevendor.example/docs/desktophub-troubleshooting#troubleshooting-hub-installation",
                    UseShellExecute = true
                }
            )) { }
        }
    }
}
