using System;
using System.Windows;
using System.IO;
using System.Reflection;

namespace CLEAR
{
	public partial class AboutDialog : Window
	{
		public AboutDialog(Window parentWindow)
		{
			InitializeComponent();
			Owner = parentWindow;

			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			// Shows only three parts; the revision number is left out.
			Version.Text = $"Version: {version.Major}.{version.Minor}.{version.Build}";
			BuiltOn.Text = $"Built on: {GetBuildDate()}";
		}

		/// <summary>
		/// The date is the file's last write time, so copying or touching the executable changes
		/// it.
		/// </summary>
		private string GetBuildDate()
		{
			// Get the file info of the executing assembly
			FileInfo fileInfo = new(Assembly.GetExecutingAssembly().Location);
			DateTime lastWriteTime = fileInfo.LastWriteTime;

			// Convert the DateTime to a string using the "MM/dd/yyyy" format
			lastWriteTime = lastWriteTime.ToLocalTime();
			// The "/" in the format becomes the current culture's date separator.
			return lastWriteTime.ToString("MM/dd/yyyy");
		}
	}
}
