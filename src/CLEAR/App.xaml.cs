/*
 * Sets up the application before its first window opens. Settings are kept in a portable
 * CLEAR.config file, embedded native DLLs are loaded, and the Audios output folders are created.
 * The silk codec is deleted again when the application exits.
 */
using System;
using System.IO;
using System.Windows;

namespace CLEAR
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Bluegrams.Application.PortableSettingsProvider.SettingsFileName = "CLEAR.config";
            Bluegrams.Application.PortableSettingsProvider.ApplyProvider(CLEAR.Properties.Settings.Default);
            Helper.LoadEmbeddedNativeDlls();
            // TransItem keeps transcripts and summaries in these folders beside the app.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audios", "Transcripts"));
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audios", "Summary"));
            Application.Current.Exit += (_, __) =>
            {
                Helper.DeleteSilkCodec();
            };
            base.OnStartup(e);
        }
    }
}
