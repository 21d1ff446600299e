/*
 * Dialog that prefills a text box with a default value, focused and selected so it can be typed
 * over; OK stores the text in InputText and closes with a true result.
 */
using System.Windows;

namespace CLEAR
{
	public partial class InputDialog
	{
		public string InputText { get; private set; }

		public InputDialog(Window parentWindow, string defaultText = "")
		{
			InitializeComponent();
			Owner = parentWindow; // Set the Owner property here
			InputTextBox.Text = defaultText;
			InputTextBox.Focus();
			InputTextBox.SelectAll();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			InputText = InputTextBox.Text;
			DialogResult = true;
		}
	}
}
