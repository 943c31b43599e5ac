using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace EvoControl.Dialogs
{
    /// <summary>
    /// Shows an exception nobody handled, before the program ends; the text can be copied and the
    /// log file opened.
    /// </summary>
    public partial class CrashDialog : Window
    {
        public CrashDialog(Exception? exception)
        {
            InitializeComponent();
            ExceptionText.Text = exception?.ToString() ?? string.Empty;
        }

        private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(ExceptionText.Text);
        }

        private void AccessLogFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("notepad", Path.Combine(App.LogFolderPath, App.LogFile));
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show(this, string.Format(Properties.Resources.ErrorTextLogFileAccess, ex.Message), Properties.Resources.ErrorNoun, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
