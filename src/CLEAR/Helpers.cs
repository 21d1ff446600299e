using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace CLEAR
{
	/// <summary>
	/// Keeps only one library handle and path at a time.
	/// </summary>
	public class Helper
	{
		private static IntPtr silkCodecHandle = IntPtr.Zero;
		private static string silkDllPath = string.Empty;

		[DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern IntPtr LoadLibrary(string lpFileName);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool FreeLibrary(IntPtr hModule);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

		public static long GetFileSize(string filePath)
		{
			if (File.Exists(filePath))
			{
				FileInfo fileInfo = new FileInfo(filePath);
				return fileInfo.Length;
			}
			else
			{
				return -1; // Return -1 to indicate that the file does not exist.
			}
		}

		public static void LoadEmbeddedNativeDlls()
		{
			// Use the system temp directory to store the native DLL temporarily
			string tempPath = Path.GetTempPath();

			// Get the assembly that contains the embedded resources
			Assembly assembly = Assembly.GetExecutingAssembly();

			// Get the names of all embedded resources
			IEnumerable<string> resourceNames = assembly.GetManifestResourceNames()
				.Where(s => s.IndexOf(".dll", StringComparison.OrdinalIgnoreCase) > 0 && IsNativeDll(s));

			// Load each applicable native DLL
			foreach (string resourceName in resourceNames)
			{
				using (Stream resourceStream = assembly.GetManifestResourceStream(resourceName))
				{
					if (resourceStream != null)
					{
						// Extract the native DLL to the system temp directory
						string dllName = resourceName.Replace("CLEAR.Resources.", "");
						// FileMode.Create overwrites an earlier copy. With several matches, only
						// the last handle and path are kept for cleanup.
						silkDllPath = Path.Combine(tempPath, dllName);
						using (FileStream fileStream = new FileStream(silkDllPath, FileMode.Create, FileAccess.Write))
						{
							resourceStream.CopyTo(fileStream);
						}

						// Load the native DLL
						silkCodecHandle = LoadLibrary(silkDllPath);
						// Once loaded by full path, later P/Invoke calls using the same module
						// name bind to this copy.
						if (silkCodecHandle == IntPtr.Zero)
						{
							// Handle the error appropriately
							int errorCode = Marshal.GetLastWin32Error();
							throw new Win32Exception(errorCode, "Failed to load native DLL " + silkDllPath);
						}
					}
				}
			}
		}

		public static void DeleteSilkCodec()
		{
			// Unload the library if it was loaded
			if (silkCodecHandle != IntPtr.Zero)
			{
				// Freed first because Windows will not delete a DLL that is still loaded.
				FreeLibrary(silkCodecHandle);

				// Attempt to delete the file if it exists
				if (File.Exists(silkDllPath))
				{
					try
					{
						File.Delete(silkDllPath);
					}
					catch
					{
						// Ignore failures to delete the file
					}
				}
			}
		}

		private static bool IsNativeDll(string resourceName)
		{
			return resourceName.Contains("silkcodec");
		}

		public static double GetDisplayScale()
		{
			try
			{
				PropertyInfo dpiXProperty = typeof(SystemParameters).GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static);
				// Example: 144 DPI gives a scale of 1.5.
				return (int)dpiXProperty.GetValue(null, null) / 96.0;
			}
			catch
			{
				return 1.0;
			}
		}

		/// <summary>
		/// Gets the executable path portion of a command-line tool command.
		/// </summary>
		/// <param name="command">The full command string.</param>
		/// <returns>The executable path or token.</returns>
		public static string ExtractCommandExecutable(string command) {
			// Empty or whitespace input gives an empty string.
			if (string.IsNullOrWhiteSpace(command)) {
				return string.Empty;
			}

			command = command.TrimStart();
			// A quoted path returns the text between the quotes; an unterminated quote returns
			// everything after it.
			if (command.StartsWith("\"")) {
				int closingQuoteIndex = command.IndexOf('"', 1);
				return closingQuoteIndex > 1
					? command.Substring(1, closingQuoteIndex - 1)
					: command.Substring(1);
			}

			int separatorIndex = command.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
			// An unquoted command ends at the first whitespace, so "tool.exe -f a.wav" gives
			// "tool.exe".
			return separatorIndex >= 0 ? command.Substring(0, separatorIndex) : command;
		}

		/// <summary>
		/// Replaces the executable path portion of a command-line tool command and preserves its arguments.
		/// </summary>
		/// <param name="command">The full command string.</param>
		/// <param name="executablePath">The replacement executable path.</param>
		/// <returns>The updated command string.</returns>
		public static string ReplaceCommandExecutable(string command, string executablePath) {
			// The new path is always quoted, and embedded quotes are escaped with a backslash.
			string quotedExecutablePath = "\"" + executablePath.Replace("\"", "\\\"") + "\"";
			if (string.IsNullOrWhiteSpace(command)) {
				return quotedExecutablePath;
			}

			command = command.TrimStart();
			if (command.StartsWith("\"")) {
				int closingQuoteIndex = command.IndexOf('"', 1);
				if (closingQuoteIndex > 0) {
					return quotedExecutablePath + command.Substring(closingQuoteIndex + 1);
				}

				// With no closing quote the arguments cannot be separated, so they are dropped.
				return quotedExecutablePath;
			}

			int separatorIndex = command.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
			// The remainder keeps its leading separator. Example: "old.exe -f a" becomes
			// "\"new.exe\" -f a".
			return separatorIndex >= 0
				? quotedExecutablePath + command.Substring(separatorIndex)
				: quotedExecutablePath;
		}
	}

	/// <summary>
	/// One-way only: ConvertBack throws, so bindings using this must not write back.
	/// </summary>
	public class NotNullConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value != null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public static class LazyFileDeletion
	{
		private static readonly ConcurrentQueue<string> fileQueue;

		/// <summary>
		/// DispatcherTimer binds to the dispatcher of the thread that first touches this class, so
		/// first use needs a running message loop.
		/// </summary>
		static LazyFileDeletion()
		{
			fileQueue = new ConcurrentQueue<string>();
			DispatcherTimer timer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(10)
			};
			timer.Tick += Timer_Tick;
			timer.Start();
		}

		public static void AddFile(string filePath)
		{
			if (!string.IsNullOrEmpty(filePath))
			{
				fileQueue.Enqueue(filePath);
			}
		}

		/// <summary>
		/// Each 10-second tick drains the queue once. Failures are re-queued only after the drain,
		/// so each file is tried once per tick and retried indefinitely.
		/// </summary>
		private static void Timer_Tick(object sender, EventArgs e)
		{
			// Process files on a background task
			Task.Run(() =>
			{
				List<string> failedFiles = new List<string>();
				while (fileQueue.TryDequeue(out string filePath))
				{
					try
					{
						// A missing file does not throw here, so it simply leaves the queue.
						File.Delete(filePath);
					}
					catch
					{
						// Keep the file to retry deletion on a later tick
						failedFiles.Add(filePath);
					}
				}
				foreach (string failedFile in failedFiles)
				{
					fileQueue.Enqueue(failedFile);
				}
			});
		}
	}
}
