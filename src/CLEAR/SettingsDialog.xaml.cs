/*
 * Settings window that uses the default Properties.Settings instance as its data context and saves
 * it when OK is pressed. The browse buttons pass a picked executable path and the current
 * transcription or summary command to Helper.ReplaceCommandExecutable, storing the result back in
 * that setting. One input filter allows only digits to be typed.
 */
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CLEAR
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window
    {
        public SettingsDialog(Window parentWindow)
        {
            InitializeComponent();

            this.Owner = parentWindow;
            this.DataContext = Properties.Settings.Default;

        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Save();
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            DialogResult = true;
        }

        private void SelectTranscriberExecutable_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog()
            {
                Filter = "Executables (*.exe)|*.exe|All Files (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                string oldCommand = Properties.Settings.Default.TranscribeCommand;
                // Although multiple selection is allowed, FileName gives only the first selected
                // file.
                Properties.Settings.Default.TranscribeCommand = Helper.ReplaceCommandExecutable(oldCommand, dialog.FileName);
            }
        }

        private void SelectSummarizationExecutable_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog()
            {
                Filter = "Executables (*.exe)|*.exe|All Files (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                string oldCommand = Properties.Settings.Default.SummaryCommand;
                Properties.Settings.Default.SummaryCommand = Helper.ReplaceCommandExecutable(oldCommand, dialog.FileName);
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void CheckBox_Checked_1(object sender, RoutedEventArgs e)
        {

        }

        private void ClipStartValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A typed chunk passes only if it is all digits, so "7" is accepted while "-" or "."
            // is rejected.
            e.Handled = !Regex.IsMatch(e.Text, "^\\d+$");
        }
    }
}
