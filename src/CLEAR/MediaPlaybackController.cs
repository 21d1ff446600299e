/*
 * Plays one media file at a time through a WPF MediaPlayer, with toggling, seeking and segment
 * playback, and reports state changes through StateChanged. Most actions start a new request by
 * incrementing playbackRequestId, which also detaches the pending open handler and the segment
 * timer. Asynchronous work and callbacks capture their id and do nothing once a newer request
 * exists. SILK sources are converted to a temporary WAV and Opus sources get a temporary .ogg path
 * before opening. These temp files go to LazyFileDeletion when playback stops, ends, fails or
 * moves to another file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;

namespace CLEAR
{
    public enum MediaPlaybackState
    {
        Stopped,
        Opening,
        Playing,
        Paused
    }

    public sealed class MediaPlaybackController : IDisposable
    {
        private readonly MediaPlayer mediaPlayer = new();
        /// <summary>
        /// Polls every 50 ms while a segment end is set, so a segment stops up to about one
        /// interval after its end position.
        /// </summary>
        private readonly DispatcherTimer segmentStopTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// Set only when MediaOpened fires for the current request, so while a file is still
        /// opening this is empty and repeat calls reopen instead of reusing the player.
        /// </summary>
        private string currentSourceFile = string.Empty;
        /// <summary>
        /// The temp file made for the current source, or empty; cleanup relies on it to know what
        /// to release.
        /// </summary>
        private string currentTempMediaFile = string.Empty;
        /// <summary>
        /// Comparing a captured value with this tells a callback or continuation whether a newer
        /// request has superseded it.
        /// </summary>
        private int playbackRequestId;
        private EventHandler pendingMediaOpenedHandler;
        private EventHandler segmentStopTimerTickHandler;
        private MediaPlaybackState state = MediaPlaybackState.Stopped;
        private bool disposed;

        public event EventHandler<MediaPlaybackState> StateChanged;

        public MediaPlaybackController()
        {
            // Ending and failing are handled alike: the source is forgotten, temp files are
            // released and the state becomes Stopped.
            mediaPlayer.MediaEnded += (_, _) => OnPlaybackCompleted();
            mediaPlayer.MediaFailed += (_, _) => OnPlaybackCompleted();
        }

        public MediaPlaybackState State => state;

        public async Task TogglePlaybackAsync(string sourceFile)
        {
            if (string.IsNullOrWhiteSpace(sourceFile))
                return;

            // The same file pauses while playing and resumes while paused; a different file, or
            // the same one while stopped or opening, restarts through PlayAsync.
            if (state == MediaPlaybackState.Playing && IsCurrentSource(sourceFile))
            {
                Pause();
                return;
            }

            if (state == MediaPlaybackState.Paused && IsCurrentSource(sourceFile))
            {
                Resume();
                return;
            }

            await PlayAsync(sourceFile, null, null);
        }

        public async Task SeekAndPlayAsync(string sourceFile, TimeSpan position)
        {
            await PlaySegmentAsync(sourceFile, position, null);
        }

        public async Task PlaySegmentAsync(string sourceFile, TimeSpan startPosition, TimeSpan? endPosition)
        {
            if (string.IsNullOrWhiteSpace(sourceFile))
                return;

            // A non-positive segment length drops the end, so a start of 5 s with an end of 3 s
            // plays from 5 s to the end of the file.
            if (endPosition.HasValue && endPosition.Value <= startPosition)
                endPosition = null;

            // When this file is already open, it seeks and plays in place without reopening; the
            // new request id still cancels any earlier segment timer.
            if (IsCurrentSource(sourceFile) && mediaPlayer.Source != null)
            {
                int requestId = BeginPlaybackRequest();
                mediaPlayer.Position = startPosition;
                mediaPlayer.Play();
                SetState(MediaPlaybackState.Playing);
                StartSegmentStopTimer(requestId, endPosition);
                return;
            }

            await PlayAsync(sourceFile, startPosition, endPosition);
        }

        public void Stop()
        {
            // Bumping the request id first makes any open or conversion still in flight discard
            // its result.
            BeginPlaybackRequest();
            mediaPlayer.Stop();
            mediaPlayer.Close();
            currentSourceFile = string.Empty;
            CleanupTempMediaFile();
            SetState(MediaPlaybackState.Stopped);
        }

        public void Dispose()
        {
            if (disposed)
                return;

            // Disposing only stops playback and releases temp files; calls after the first do
            // nothing.
            Stop();
            disposed = true;
        }

        private async Task PlayAsync(string sourceFile, TimeSpan? startPosition, TimeSpan? endPosition)
        {
            int requestId = BeginPlaybackRequest();

            // The previous media and temp file are released and currentSourceFile cleared before
            // preparing, so IsCurrentSource stays false until the new media opens.
            mediaPlayer.Stop();
            mediaPlayer.Close();
            currentSourceFile = string.Empty;
            CleanupTempMediaFile();
            SetState(MediaPlaybackState.Opening);

            string playbackFile = await PreparePlaybackFileAsync(sourceFile);
            // Conversion can take a while; if another request started meanwhile, this result is
            // abandoned and any temp file made for it is queued for deletion.
            if (!IsCurrentPlaybackRequest(requestId))
            {
                if (!string.Equals(playbackFile, sourceFile, StringComparison.OrdinalIgnoreCase))
                    LazyFileDeletion.AddFile(playbackFile);
                return;
            }

            EventHandler openedHandler = null;
            // The handler detaches itself first so it runs once, and rechecks the request id
            // because the open can finish after a newer request.
            openedHandler = (_, _) =>
            {
                RemovePendingMediaOpenedHandler(openedHandler);
                if (!IsCurrentPlaybackRequest(requestId))
                    return;

                currentSourceFile = sourceFile;
                if (startPosition.HasValue)
                    mediaPlayer.Position = startPosition.Value;
                mediaPlayer.Play();
                SetState(MediaPlaybackState.Playing);
                StartSegmentStopTimer(requestId, endPosition);
            };

            // Registering before Open keeps this file's MediaOpened event from being missed.
            RegisterPendingMediaOpenedHandler(openedHandler);
            mediaPlayer.Open(new Uri(playbackFile));
        }

        private void Pause()
        {
            mediaPlayer.Pause();
            SetState(MediaPlaybackState.Paused);
        }

        private void Resume()
        {
            // Resuming starts a new request, which also stops any segment timer, so a paused
            // segment plays on past its original end.
            BeginPlaybackRequest();
            mediaPlayer.Play();
            SetState(MediaPlaybackState.Playing);
        }

        private int BeginPlaybackRequest()
        {
            // Shared first step of each new request: drops the previous open handler and tick
            // handler, then returns the new id.
            RemovePendingMediaOpenedHandler();
            StopSegmentStopTimer();
            return ++playbackRequestId;
        }

        private bool IsCurrentPlaybackRequest(int requestId)
        {
            return requestId == playbackRequestId;
        }

        private void StartSegmentStopTimer(int requestId, TimeSpan? endPosition)
        {
            StopSegmentStopTimer();
            if (!endPosition.HasValue)
                return;

            EventHandler tickHandler = null;
            tickHandler = (_, _) =>
            {
                // A tick from a superseded request only detaches its own handler.
                if (!IsCurrentPlaybackRequest(requestId))
                {
                    StopSegmentStopTimer(tickHandler);
                    return;
                }

                if (mediaPlayer.Position < endPosition.Value)
                    return;

                CompleteSegmentPlayback(requestId);
            };

            segmentStopTimerTickHandler = tickHandler;
            segmentStopTimer.Tick += tickHandler;
            segmentStopTimer.Start();
        }

        /// <summary>
        /// Pauses rather than stops, keeping the media open and currentSourceFile set, so a later
        /// segment on the same file takes the in-place path; the reported state is still Stopped.
        /// </summary>
        private void CompleteSegmentPlayback(int requestId)
        {
            if (!IsCurrentPlaybackRequest(requestId))
                return;

            BeginPlaybackRequest();
            mediaPlayer.Pause();
            SetState(MediaPlaybackState.Stopped);
        }

        private void StopSegmentStopTimer()
        {
            StopSegmentStopTimer(segmentStopTimerTickHandler);
        }

        /// <summary>
        /// Clears the stored handler only when it is the one given, so a stale tick cannot detach a
        /// newer request's handler.
        /// </summary>
        private void StopSegmentStopTimer(EventHandler tickHandler)
        {
            segmentStopTimer.Stop();
            if (tickHandler != null)
                segmentStopTimer.Tick -= tickHandler;
            if (segmentStopTimerTickHandler == tickHandler)
                segmentStopTimerTickHandler = null;
        }

        private bool IsCurrentSource(string sourceFile)
        {
            return !string.IsNullOrEmpty(currentSourceFile) &&
                string.Equals(currentSourceFile, sourceFile, StringComparison.OrdinalIgnoreCase);
        }

        private void RegisterPendingMediaOpenedHandler(EventHandler handler)
        {
            pendingMediaOpenedHandler = handler;
            mediaPlayer.MediaOpened += pendingMediaOpenedHandler;
        }

        private void RemovePendingMediaOpenedHandler()
        {
            if (pendingMediaOpenedHandler != null)
            {
                mediaPlayer.MediaOpened -= pendingMediaOpenedHandler;
                pendingMediaOpenedHandler = null;
            }
        }

        private void RemovePendingMediaOpenedHandler(EventHandler handler)
        {
            if (pendingMediaOpenedHandler == handler)
            {
                RemovePendingMediaOpenedHandler();
            }
            else
            {
                // A newer handler has already replaced this one, so only this one is detached and
                // the newer registration stays.
                mediaPlayer.MediaOpened -= handler;
            }
        }

        private async Task<string> PreparePlaybackFileAsync(string sourceFile)
        {
            // The invariant lowercase form also matches extensions such as .SILK or .Opus.
            string extension = Path.GetExtension(sourceFile).ToLowerInvariant();

            if (extension == ".silk")
            {
                // SILK is converted to a temporary WAV for playback. If conversion fails, the
                // original file is tried instead. A newer request may replace currentTempMediaFile
                // during the conversion, after releasing this one, so this request keeps its own.
                string tempMediaFile = currentTempMediaFile = Path.ChangeExtension(Path.GetTempFileName(), ".wav");
                bool transcoded = await MediaHelper.TranscodeSilkToWav(sourceFile, tempMediaFile);
                if (transcoded)
                    return tempMediaFile;

                if (currentTempMediaFile == tempMediaFile)
                    CleanupTempMediaFile();
                return sourceFile;
            }

            if (extension == ".opus")
            {
                // Opus is offered to the player under a temporary name ending in .ogg; if
                // Helper.CreateSymbolicLink reports failure, that name is released and the
                // original path is played.
                currentTempMediaFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ogg");
                if (Helper.CreateSymbolicLink(currentTempMediaFile, sourceFile, 2))
                    return currentTempMediaFile;

                CleanupTempMediaFile();
                return sourceFile;
            }

            return sourceFile;
        }

        /// <summary>
        /// The temp file is handed to LazyFileDeletion rather than deleted immediately, with the
        /// empty .tmp file that GetTempFileName made to reserve a SILK's .wav name.
        /// </summary>
        private void CleanupTempMediaFile()
        {
            if (!string.IsNullOrEmpty(currentTempMediaFile))
            {
                LazyFileDeletion.AddFile(currentTempMediaFile);
                LazyFileDeletion.AddFile(Path.ChangeExtension(currentTempMediaFile, ".tmp"));
                currentTempMediaFile = string.Empty;
            }
        }

        private void OnPlaybackCompleted()
        {
            BeginPlaybackRequest();
            currentSourceFile = string.Empty;
            CleanupTempMediaFile();
            SetState(MediaPlaybackState.Stopped);
        }

        private void SetState(MediaPlaybackState newState)
        {
            // StateChanged fires only on an actual change, so Stopped followed by Stopped raises
            // nothing.
            if (state == newState)
                return;

            state = newState;
            StateChanged?.Invoke(this, state);
        }
    }
}
