/*
 * A WPF window that keeps a list of audio files as TransItem rows and drives their transcription,
 * summarization, playback and keyword highlighting. Adding files creates items and subscribes to
 * each item's completion, which lets Transcribe all start items one after another. The selected
 * item's PropertyChanged is followed so the transcript box redraws when that item's transcript
 * changes. Clicks on timed Runs in the transcript go to the shared playback controller. The static
 * Keywords list is shared by every item, and each change to it is reapplied to all items.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace CLEAR
{
    /// <summary>
    /// The list of audio files, with the selected one's transcript, summary, found keywords and
    /// console text.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The keywords highlighted in every transcript.
        /// </summary>
        public static List<string> Keywords { get; } = new List<string>();

        /// <summary>
        /// Bound through the DataContext set in the constructor; every item added here also gets
        /// Item_OnCompleted attached.
        /// </summary>
        public ObservableCollection<TransItem> Items { get; } = new ObservableCollection<TransItem>();

        /// <summary>
        /// Owned by the window and disposed when it closes, so playback stops with it.
        /// </summary>
        private readonly MediaPlaybackController playbackController = new MediaPlaybackController();
        /// <summary>
        /// The single item whose PropertyChanged is subscribed; ItemsList_SelectionChanged moves
        /// the subscription so only the shown item can trigger ShowTranscript.
        /// </summary>
        private TransItem selectedItem;
        /// <summary>
        /// The item that Transcribe all waits for, or null when no such run is going.
        /// </summary>
        private TransItem transcribeAllItem;

        public MainWindow()
        {
            InitializeComponent();
            // Lets the XAML bindings resolve Items and the other members of this window.
            DataContext = this;
            playbackController.StateChanged += (_, state) => PlaybackState.Text = state.ToString();
            Closed += (_, __) => playbackController.Dispose();
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            // Several files can be picked at once, and the "All Files" entry allows formats
            // outside the audio list.
            var dialog = new OpenFileDialog()
            {
                Filter = "Audio files|*.silk;*.opus;*.mp3;*.wav;*.m4a;*.ogg;*.flac;*.aac;*.wma|All Files (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog(this) == true)
            {
                foreach (string path in dialog.FileNames)
                {
                    // The duration is read once, when the file is added.
                    TransItem item = new TransItem(path, MediaHelper.GetMediaDuration(path));
                    // Without this subscription Transcribe all could not move on past this item.
                    item.OnCompleted += Item_OnCompleted;
                    Items.Add(item);
                }
            }
        }

        private void Transcribe_Click(object sender, RoutedEventArgs e)
        {
            // The cast requires the button's DataContext to be a TransItem, and anything else
            // throws.
            TransItem item = (TransItem)((FrameworkElement)sender).DataContext;
            // One button both starts and cancels, depending on whether a transcription is running.
            if (item.TranscriptionInProgress)
                item.CancelTranscription();
            else
                item.TranscribeAudio();
        }

        private async void Summarize_Click(object sender, RoutedEventArgs e)
        {
            TransItem item = (TransItem)((FrameworkElement)sender).DataContext;
            if (item.SummarizationInProgress)
                item.CancelSummarization();
            else
                await item.SummarizeText();
        }

        private void TranscribeAll_Click(object sender, RoutedEventArgs e)
        {
            // A non-null transcribeAllItem marks a run in progress, so clicking again while one is
            // going does nothing.
            if (transcribeAllItem == null)
                TranscribeNext();
        }

        /// <summary>
        /// Starts the first item not yet completed and not running; the run ends when none is left.
        /// </summary>
        private void TranscribeNext()
        {
            // Items busy through their own buttons are skipped rather than restarted. For example,
            // with A completed, B transcribing and C idle, C is picked.
            transcribeAllItem = Items.FirstOrDefault(item => item.State != "completed"
                && !item.TranscriptionInProgress && !item.SummarizationInProgress);
            // With no item left the field stays null, which ends the run.
            transcribeAllItem?.TranscribeAudio();
        }

        /// <summary>
        /// A success starts the next item once the finished item's own handlers are done; a failure
        /// or a cancel ends Transcribe all.
        /// </summary>
        private void Item_OnCompleted(object sender, bool succeeded)
        {
            // Completions of items started by their own button do not affect Transcribe all.
            if (sender != transcribeAllItem)
                return;
            if (succeeded)
                Dispatcher.BeginInvoke(new Action(TranscribeNext), DispatcherPriority.Background);
            else
                transcribeAllItem = null;
        }

        private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unsubscribing the old item stops its later changes from replacing the new item's
            // transcript.
            if (selectedItem != null)
                selectedItem.PropertyChanged -= SelectedItem_PropertyChanged;
            selectedItem = ItemsList.SelectedItem as TransItem;
            if (selectedItem != null)
                selectedItem.PropertyChanged += SelectedItem_PropertyChanged;
            // Runs even when nothing is selected, which shows an empty document.
            ShowTranscript();
        }

        private void SelectedItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "TranscriptionDocument" || e.PropertyName == "Transcription")
                Dispatcher.Invoke(ShowTranscript);
        }

        /// <summary>
        /// Shows the selected item's transcript with its keyword highlights.
        /// </summary>
        private void ShowTranscript()
        {
            // An empty FlowDocument is shown when nothing is selected, the item is not
            // transcribed, or it has no document.
            FlowDocument document = selectedItem != null && selectedItem.IsTranscribed && selectedItem.TranscriptionFlowDocument != null
                ? selectedItem.TranscriptionFlowDocument
                : new FlowDocument();
            // The box is assigned only when the document differs, so a repeated property change
            // leaves the shown document in place.
            if (TranscriptBox.Document != document)
                TranscriptBox.Document = document;
        }

        private async void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (selectedItem != null)
                await playbackController.TogglePlaybackAsync(selectedItem.FileName);
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            playbackController.Stop();
        }

        /// <summary>
        /// A click on a timed line plays from its time; a double-click plays that line only, up to
        /// the next timed line.
        /// </summary>
        private async void TranscriptBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // When snapToText is true, the nearest text position is returned, and the result may
            // be null.
            TextPointer position = TranscriptBox.GetPositionFromPoint(e.GetPosition(TranscriptBox), true);
            // Only a click on a Run whose Tag holds a TimeSpan acts. Clicks on untagged text or
            // with no selection are ignored.
            if (selectedItem == null || !(position?.Parent is Run run) || !(run.Tag is TimeSpan start))
                return;

            // The first press of a double-click already arrives with ClickCount 1 and calls
            // SeekAndPlayAsync. The second press then asks for the segment.
            if (e.ClickCount == 2)
                await playbackController.PlaySegmentAsync(selectedItem.FileName, start, NextLineTime(run, start));
            else
                await playbackController.SeekAndPlayAsync(selectedItem.FileName, start);
        }

        /// <summary>
        /// The time of the first later Run with a later time, or null after the last timed line.
        /// </summary>
        private static TimeSpan? NextLineTime(Run run, TimeSpan start)
        {
            // Only siblings after this Run in the same inline collection are walked. Untagged
            // inlines and tags not later than start are skipped: from start 1.5 s, siblings tagged
            // 1.5 s and 3 s give 3 s.
            for (Inline inline = run.NextInline; inline != null; inline = inline.NextInline)
            {
                if (inline.Tag is TimeSpan time && time > start)
                    return time;
            }
            return null;
        }

        private async void SaveAsMp3_Click(object sender, RoutedEventArgs e)
        {
            // Kept in a local so that a selection change during the dialog or the transcoding does
            // not swap the item.
            TransItem item = selectedItem;
            if (item == null || !item.CanTranscodeToMp3)
                return;

            var dialog = new SaveFileDialog()
            {
                Filter = "MP3 files (*.mp3)|*.mp3",
                FileName = item.Name + ".mp3"
            };

            // The transcoding runs only after the dialog returns true, and the message shows only
            // when it reports false.
            if (dialog.ShowDialog(this) == true && !await MediaHelper.TranscodeSilkToMp3(item.FileName, dialog.FileName))
                MessageBox.Show(this, "Could not save " + item.Name + " as MP3.", "Save as MP3", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Keywords_Click(object sender, RoutedEventArgs e)
        {
            // Keywords are reapplied only when the dialog returns true.
            if (new KeywordsDialog() { Owner = this }.ShowDialog() == true)
                ProcessKeywords();
        }

        /// <summary>
        /// Offers the transcript's selected text as a new keyword.
        /// </summary>
        private void AddKeyword_Click(object sender, RoutedEventArgs e)
        {
            // The transcript's selected text, trimmed, becomes the dialog's starting text.
            var dialog = new InputDialog(this, TranscriptBox.Selection.Text.Trim()) { Title = "Add keyword" };
            // Blank input and exact, case-sensitive duplicates are ignored.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText) && !Keywords.Contains(dialog.InputText))
            {
                Keywords.Add(dialog.InputText);
                ProcessKeywords();
            }
        }

        private void ProcessKeywords()
        {
            // Each item redoes its keyword handling against the shared static Keywords list.
            foreach (TransItem item in Items)
                item.ProcessKeywords();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsDialog(this).ShowDialog();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutDialog(this).ShowDialog();
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            // Every option click saves all settings at once.
            Properties.Settings.Default.Save();
        }
    }
}
