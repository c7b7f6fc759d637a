/*
 * Takes CAD commands typed into the input box or spoken into the microphone and runs them one at a
 * time through an AI command pipeline, writing each echo, transcript and result into a coloured
 * transcript. Enter or Send puts text on a channel. Microphone capture via NAudio is cut into
 * speech segments by an RMS silence check on the capture callback. Each finished segment is queued
 * as WAV bytes on the same channel. A single async loop, started by the docking constructor,
 * drains the channel in order. Recording state is shared between the UI thread and the callback
 * under `_recordingGate`, and Dispose completes the channel, which ends the loop.
 */
using System;
using System.IO;
using System.Threading.Channels;
using System.Threading.Tasks;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.AIBridge;
using NAudio.Wave;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfAiChatWindow : ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow, IDisposable
    {
        /// <summary>
        /// At 16,000 samples/s of 16-bit mono audio, each 100 ms chunk holds 1,600 samples, which
        /// is 3,200 bytes.
        /// </summary>
        private const int SampleRate = 16000;
        private const int BitsPerSample = 16;
        private const int ChannelCount = 1;

        // Capture audio in small chunks so we can emit a command as soon as the
        // user pauses, without waiting for a fixed-length recording to end.
        private const int BufferMilliseconds = 100;

        // RMS below this threshold is treated as silence between commands.
        private const int SilenceRmsThreshold = 500;

        // How long we continue capturing/processing after the last audible chunk
        // before finalizing the current command segment.
        private const int SilenceCutoffMs = 600;

        // Ignore command segments that are shorter than this amount of detected
        // speech. Prevents tiny key/cough/noise bursts from producing a transcript.
        private const int MinUtteranceMs = 300;

        /// <summary>
        /// Every queued item, text or audio, is sent through this one pipeline instance.
        /// </summary>
        private readonly AiCommandPipeline _commandPipeline;

        /// <summary>
        /// These hold the capture device and the in-memory WAV for the segment being recorded; they
        /// are assigned and cleared only while holding `_recordingGate`, and both segment fields
        /// are null between segments.
        /// </summary>
        private WaveInEvent _waveIn;
        private MemoryStream _segmentBuffer;
        private WaveFileWriter _segmentWriter;

        /// <summary>
        /// `_speechActive` is true while a segment is open; `_silenceMs` and `_speechMs` grow by a
        /// fixed 100 per chunk rather than from the byte count actually recorded.
        /// </summary>
        private bool _isListening;
        private bool _speechActive;
        private int _silenceMs;
        private int _speechMs;

        /// <summary>
        /// Saved on Loaded so UpdateMicButtonUi can restore the theme's look after the red Stop
        /// state.
        /// </summary>
        private IBrush _micIdleBg;
        private IBrush _micIdleFg;

        private bool _disposed;

        /// <summary>
        /// Each brush is looked up again on every access, falling back to a fixed colour when no
        /// resource is found.
        /// </summary>
        private static IBrush UserBrush =>
            GetApplicationBrush("ApplicationForegroundBrush", Colors.Black);

        private static IBrush OkBrush =>
            GetApplicationBrush("ApplicationSuccessBrush", Color.FromRgb(27, 127, 55));

        private static IBrush ErrorBrush =>
            GetApplicationBrush("ApplicationErrorBrush", Color.FromRgb(176, 42, 42));

        private static IBrush InfoBrush =>
            GetApplicationBrush("ApplicationSecondaryForegroundBrush", Color.FromRgb(85, 85, 85));

        private static IBrush VoiceBrush =>
            GetApplicationBrush("ApplicationAccentBrush", Color.FromRgb(11, 92, 168));

        /// <summary>
        /// Returns the resource only if it is an IBrush; with no current application, a missing key
        /// or a non-brush resource, a new solid brush of the fallback colour is returned.
        /// </summary>
        private static IBrush GetApplicationBrush(string resourceKey, Color fallback)
        {
            var app = global::Avalonia.Application.Current;
            object resource = app == null ? null : ControlExtensions.TryFindResource(app, resourceKey);
            return resource as IBrush ?? new SolidColorBrush(fallback);
        }

        private readonly object _recordingGate = new object();

        /// <summary>
        /// Unbounded, so TryWrite never blocks the UI or capture thread while the writer is open;
        /// SingleWriter is false because both of those threads write, and the one loop in
        /// RunCommandQueueLoopAsync is the only reader.
        /// </summary>
        private readonly Channel<PendingCommand> _commandQueue =
            Channel.CreateUnbounded<PendingCommand>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });

        /// <summary>
        /// Only creates the pipeline; the transcript text, queue loop and event hooks are set up by
        /// the docking constructor below.
        /// </summary>
        public WpfAiChatWindow()
        {
            _commandPipeline = OpenAiCommandPipelineFactory.Create(AiCommandTools.Default);
        }

        public WpfAiChatWindow(DockSite dockSite)
            : base(dockSite)
        {
            InitializeComponent();
            _commandPipeline = OpenAiCommandPipelineFactory.Create(AiCommandTools.Default);

            AppendLine("AI Assistant ready.", InfoBrush);
            AppendLine(
                "Type a CAD command, or click Mic to start continuous listening — speak one or more commands, then click Stop to end the session.",
                InfoBrush);
            AppendLine(
                "Undo and delete commands require an explicit confirm before they run.",
                InfoBrush);
            AppendLine(string.Empty, InfoBrush);

            // Not awaited; the loop runs until Dispose completes the channel and reports its own
            // failures in the transcript.
            _ = RunCommandQueueLoopAsync();

            // Idle brushes are captured here, before any listening session has recoloured the
            // button.
            Loaded += (_, _) =>
            {
                if (MicButton != null)
                {
                    _micIdleBg = MicButton.Background;
                    _micIdleFg = MicButton.Foreground;
                }
                FocusInput();
            };
            // Unloading or hiding the window ends capture, so the microphone is not left recording
            // for a window that is not shown.
            Unloaded += (_, _) => StopListening();
            PropertyChanged += (_, e) =>
            {
                if (e.Property != IsVisibleProperty)
                    return;

                if (!IsVisible)
                {
                    StopListening();
                }
            };
        }

        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled stops further handling of the key once the text has been
                // sent.
                e.Handled = true;
                EnqueueText(InputBox.Text);
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            EnqueueText(InputBox.Text);
        }

        /// <summary>
        /// Whitespace-only or null input just refocuses the box; otherwise the trimmed text is
        /// echoed in bold after "&gt; " and queued as a text item.
        /// </summary>
        private void EnqueueText(string text)
        {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                FocusInput();
                return;
            }

            InputBox.Clear();
            AppendLine("> " + text, UserBrush, true);
            _commandQueue.Writer.TryWrite(new PendingCommand { Text = text });
            FocusInput();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                DisposeListeningResources();
                // Completing the writer lets ReadAllAsync finish after items already queued have
                // been read, which ends the queue loop.
                _commandQueue.Writer.TryComplete();
            }

            _disposed = true;
        }

        private void MicButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isListening)
            {
                StopListening();
                return;
            }

            StartListening();
        }

        private void StartListening()
        {
            // The flag is only checked here; the lock is released while settings load and the
            // device is created.
            lock (_recordingGate)
            {
                if (_isListening)
                    return;
            }

            try
            {
                // Any exception from loading or checking the settings, creating the device or
                // starting it lands in the catch below.
                OpenAiSettings.Load().EnsureConfigured();

                var waveIn = new WaveInEvent
                {
                    WaveFormat = new WaveFormat(SampleRate, BitsPerSample, 1),
                    BufferMilliseconds = BufferMilliseconds
                };

                // The handler is attached before StartRecording so the first chunk is not missed.
                waveIn.DataAvailable += WaveIn_DataAvailable;

                // State is reset under the lock because the capture callback reads these fields;
                // `_isListening` must be true before recording starts or the callback discards
                // every chunk.
                lock (_recordingGate)
                {
                    _waveIn = waveIn;
                    _segmentBuffer = null;
                    _segmentWriter = null;
                    _speechActive = false;
                    _silenceMs = 0;
                    _speechMs = 0;
                    _isListening = true;
                }

                waveIn.StartRecording();

                UpdateMicButtonUi();
                AppendLine("Listening… speak a command any time. Click Stop to end the session.", VoiceBrush);
                AppendLine(string.Empty, InfoBrush);
            }
            catch (Exception ex)
            {
                // Clears whatever was assigned and sets `_isListening` back to false, so the
                // button returns to Mic.
                DisposeListeningResources();
                AppendLine("Unable to start microphone listening: " + ex.Message, ErrorBrush);
                AppendLine(string.Empty, InfoBrush);
                UpdateMicButtonUi();
            }
        }

        private void StopListening()
        {
            bool wasListening;
            lock (_recordingGate)
            {
                wasListening = _isListening;
            }

            // Returning early keeps the Unloaded and visibility handlers from printing "Stopped
            // listening." when no session is running.
            if (!wasListening)
                return;

            DisposeListeningResources();
            UpdateMicButtonUi();
            AppendLine("Stopped listening.", InfoBrush);
            AppendLine(string.Empty, InfoBrush);
            FocusInput();
        }

        /// <summary>
        /// Fields are swapped out under the lock and disposed outside it; a segment still being
        /// recorded is dropped, not queued, and each disposal step has its own try so one failure
        /// does not skip the rest.
        /// </summary>
        private void DisposeListeningResources()
        {
            WaveInEvent waveIn;
            WaveFileWriter segmentWriter;
            MemoryStream segmentBuffer;

            lock (_recordingGate)
            {
                waveIn = _waveIn;
                segmentWriter = _segmentWriter;
                segmentBuffer = _segmentBuffer;

                _waveIn = null;
                _segmentWriter = null;
                _segmentBuffer = null;

                _speechActive = false;
                _silenceMs = 0;
                _speechMs = 0;
                _isListening = false;
            }

            try { waveIn?.StopRecording(); } catch { }
            try { waveIn?.Dispose(); } catch { }
            try { segmentWriter?.Dispose(); } catch { }
            try { segmentBuffer?.Dispose(); } catch { }
        }

        /// <summary>
        /// Runs on the capture callback. An audible chunk opens a segment if none is open and
        /// resets the silence count. A quiet chunk is appended only while a segment is open, so
        /// trailing pause is kept. After 600 ms of quiet the segment closes. Example: four audible
        /// chunks give 400 ms of speech, at least 300, so the WAV is queued; two give 200 ms and
        /// are discarded.
        /// </summary>
        private void WaveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            // RMS is computed before taking the lock to keep the time spent holding it short.
            int rms = ComputeRms(e.Buffer, e.BytesRecorded);
            byte[] finalizedSegment = null;

            lock (_recordingGate)
            {
                // The sender check ignores late callbacks from a device that has since been
                // stopped or replaced.
                if (!_isListening || sender != _waveIn)
                    return;

                bool audible = rms >= SilenceRmsThreshold;

                if (audible)
                {
                    if (!_speechActive)
                    {
                        _segmentBuffer = new MemoryStream();
                        _segmentWriter = new WaveFileWriter(
                            _segmentBuffer,
                            _waveIn.WaveFormat);

                        _speechActive = true;
                        _speechMs = 0;
                    }

                    _silenceMs = 0;
                    _speechMs += BufferMilliseconds;
                    _segmentWriter.Write(e.Buffer, 0, e.BytesRecorded);
                }
                else if (_speechActive)
                {
                    _silenceMs += BufferMilliseconds;
                    _segmentWriter.Write(e.Buffer, 0, e.BytesRecorded);

                    // 600 / 100 means six quiet chunks in a row; any audible chunk in between
                    // resets `_silenceMs` to zero.
                    if (_silenceMs >= SilenceCutoffMs)
                    {
                        bool hasUsefulSpeech = _speechMs >= MinUtteranceMs;

                        if (hasUsefulSpeech)
                        {
                            // Flush writes the WAV header lengths before the stream is copied, so
                            // the bytes form a complete file.
                            _segmentWriter.Flush();
                            finalizedSegment = _segmentBuffer.ToArray();
                        }

                        try { _segmentWriter.Dispose(); } catch { }
                        try { _segmentBuffer.Dispose(); } catch { }

                        _segmentWriter = null;
                        _segmentBuffer = null;
                        _speechActive = false;
                        _silenceMs = 0;
                        _speechMs = 0;
                    }
                }
            }

            // Queued outside the lock so channel work never runs while the recording state is
            // held.
            if (finalizedSegment != null && finalizedSegment.Length > 0)
            {
                _commandQueue.Writer.TryWrite(new PendingCommand { AudioWav = finalizedSegment });
            }
        }

        /// <summary>
        /// Reads 16-bit samples in machine byte order and ignores a trailing odd byte. Example:
        /// samples 300 and -400 give squares summing to 250,000, and the mean of 125,000 has a root
        /// of about 353.6, which rounds to 354, under the 500 threshold. The long sum stays in
        /// range: at most 1,600 squares of up to 32,768² each.
        /// </summary>
        private static int ComputeRms(byte[] buffer, int bytesRecorded)
        {
            int sampleCount = bytesRecorded / 2;
            if (sampleCount <= 0)
                return 0;

            long sumSquares = 0;

            for (int i = 0; i < sampleCount; i++)
            {
                short sample = BitConverter.ToInt16(buffer, i * 2);
                sumSquares += (long)sample * sample;
            }

            return (int)Math.Round(Math.Sqrt(sumSquares / (double)sampleCount));
        }

        private async Task RunCommandQueueLoopAsync()
        {
            try
            {
                // Items are awaited one at a time, so a slow command delays everything behind it;
                // if both fields were set, audio would win, and empty text is skipped.
                await foreach (PendingCommand item in _commandQueue.Reader.ReadAllAsync())
                {
                    if (item.AudioWav != null)
                    {
                        await ProcessAudioItemAsync(item.AudioWav);
                    }
                    else if (!string.IsNullOrWhiteSpace(item.Text))
                    {
                        await ProcessTextItemAsync(item.Text);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLine("AI Assistant command queue stopped: " + ex.Message, ErrorBrush);
            }
        }

        private async Task ProcessTextItemAsync(string text)
        {
            try
            {
                AiCommandPipelineResult result = await _commandPipeline.ProcessTextAsync(text);
                AppendPipelineResult(result);
            }
            catch (Exception ex)
            {
                AppendLine("OpenAI command error: " + ex.Message, ErrorBrush);
            }
            finally
            {
                AppendLine(string.Empty, InfoBrush);
                FocusInput();
            }
        }

        private async Task ProcessAudioItemAsync(byte[] wavBytes)
        {
            try
            {
                AppendLine("[voice] Transcribing recorded command…", VoiceBrush, true);

                // The bytes are sent with a fixed file name of "command.wav".
                AiCommandPipelineResult result = await _commandPipeline.ProcessAudioAsync(wavBytes, "command.wav");

                // The transcript line is shown only when the pipeline returned non-blank text.
                if (!string.IsNullOrWhiteSpace(result.Transcript))
                {
                    AppendLine("[voice] " + result.Transcript, VoiceBrush, true);
                }

                AppendPipelineResult(result);
            }
            catch (Exception ex)
            {
                AppendLine("OpenAI voice error: " + ex.Message, ErrorBrush);
            }
            finally
            {
                AppendLine(string.Empty, InfoBrush);
                FocusInput();
            }
        }

        private void AppendPipelineResult(AiCommandPipelineResult result)
        {
            if (result == null)
            {
                AppendLine("No command result was returned.", ErrorBrush);
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.Interpretation))
            {
                AppendLine("interpreted: " + result.Interpretation, InfoBrush);
            }

            // Awaiting confirmation shows in the neutral colour, ahead of the success or error
            // colour.
            IBrush brush = result.AwaitingConfirmation
                ? InfoBrush
                : (result.Success ? OkBrush : ErrorBrush);

            AppendLine(result.Message ?? "No result message was returned.", brush);
        }

        private void UpdateMicButtonUi()
        {
            if (MicButton == null)
                return;

            // Active state uses the fixed red and white brushes; idle restores the saved brushes
            // only if Loaded captured them.
            if (_isListening)
            {
                MicButton.Content = "Stop";
                MicButton.Background = MicActiveBg;
                MicButton.Foreground = MicActiveFg;
                ToolTip.SetTip(MicButton, "Stop the continuous listening session");
            }
            else
            {
                MicButton.Content = "Mic";
                if (_micIdleBg != null) MicButton.Background = _micIdleBg;
                if (_micIdleFg != null) MicButton.Foreground = _micIdleFg;
                ToolTip.SetTip(MicButton, "Start continuous listening (speak any number of commands)");
            }
        }

        private void FocusInput()
        {
            // Posted at ContextIdle so focus is set after pending layout and input work; it does
            // nothing while the window is hidden or disabled, tries Focus a second time if the
            // first did not take, puts the caret at the end, and swallows any exception.
            Dispatcher.Post(() =>
            {
                try
                {
                    if (InputBox == null || !IsVisible || !IsEnabled)
                        return;

                    InputBox.Focusable = true;
                    InputBox.IsEnabled = true;
                    InputBox.Focus();

                    if (!InputBox.IsKeyboardFocusWithin)
                    {
                        InputBox.Focus();
                    }

                    InputBox.CaretIndex = InputBox.Text?.Length ?? 0;
                }
                catch
                {
                }
            }, DispatcherPriority.ContextIdle);
        }

        private void AppendLine(string text, IBrush brush, bool bold = false)
        {
            if (TranscriptText == null)
                return;

            var run = new Run(text ?? string.Empty)
            {
                Foreground = brush
            };

            if (bold)
            {
                run.FontWeight = FontWeight.Bold;
            }

            // A LineBreak is added before every run except the first, so passing an empty string
            // produces a blank line.
            if (TranscriptText.Inlines.Count > 0)
            {
                TranscriptText.Inlines.Add(new LineBreak());
            }

            TranscriptText.Inlines.Add(run);
            // Scrolling after every add keeps the newest line in view.
            TranscriptScroller?.ScrollToEnd();
        }

        /// <summary>
        /// Returning the base ToolWindow type makes this subclass use the ToolWindow's styles.
        /// </summary>
        protected override global::System.Type StyleKeyOverride =>
            typeof(ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow);

        private static readonly IBrush MicActiveBg = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        private static readonly IBrush MicActiveFg = Brushes.White;

        /// <summary>
        /// One queue item, of which the loop uses exactly one field: audio when AudioWav is set,
        /// otherwise the text.
        /// </summary>
        private sealed class PendingCommand
        {
            public string Text;
            public byte[] AudioWav;
        }
    }
}
