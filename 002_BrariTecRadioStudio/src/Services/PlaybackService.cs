/*
 * Runs a radio studio's audio: player A, overlays and a microphone are mixed into one 44.1 kHz
 * stereo float master that goes through the processor chain, a meter and a stream tap to the main
 * device, while cue player B plays on its own device outside that mix. Every public method takes
 * _sync before touching shared state, and the same lock is taken by the 100 ms monitor timer and
 * the 25 ms fade and crossfade timers. The monitor timer ends A, overlays and B by position or by
 * a wall clock, and raises events after it has released the lock. Ducking and crossfades only
 * change the Volume of VolumeSampleProvider nodes. A track is loaded paused and must be loaded
 * before Play has any effect.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BrariTecRadioStudio.AudioEngine.Diagnostics;
using BrariTecRadioStudio.AudioEngine.Processing;
using BrariTecRadioStudio.AudioEngine.Processing.Core;
using BrariTecRadioStudio.AudioEngine.Processing.Presets;
using BrariTecRadioStudio.AudioEngine.Streaming;

namespace BrariTecRadioStudio.Services
{
    public sealed class PlaybackService : IDisposable
    {
        /// <summary>
        /// Every mixer input is converted to this format by ConvertToMasterFormat before it is
        /// added, so the mixer only ever sees 44100 Hz two-channel IEEE float.
        /// </summary>
        private static readonly WaveFormat MasterFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

        /// <summary>
        /// Lets a source be held without taking it out of the mixer or moving its reader, so Play
        /// only has to clear the flag.
        /// </summary>
        private sealed class PausableSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider _source;

            public bool Paused { get; set; }

            public PausableSampleProvider(ISampleProvider source)
            {
                _source = source;
            }

            public WaveFormat WaveFormat => _source.WaveFormat;

            public int Read(float[] buffer, int offset, int count)
            {
                // When paused it writes zeros and reports the full count, so the reader's position
                // stays put and the mixer still gets a full buffer of silence rather than a short
                // read.
                if (Paused)
                {
                    Array.Clear(buffer, offset, count);
                    return count;
                }

                return _source.Read(buffer, offset, count);
            }
        }

        /// <summary>
        /// Stops reading at a trimmed end point instead of the end of the file, so trailing silence
        /// is never played.
        /// </summary>
        private sealed class EffectiveEndSampleProvider : ISampleProvider
        {
            private readonly AudioFileReader _source;
            private readonly TimeSpan _effectiveEnd;

            public EffectiveEndSampleProvider(AudioFileReader source, TimeSpan effectiveEnd)
            {
                _source = source;
                // An end of zero or less means no trim was found, and the whole file is used.
                _effectiveEnd = effectiveEnd > TimeSpan.Zero ? effectiveEnd : source.TotalTime;
            }

            public WaveFormat WaveFormat => _source.WaveFormat;

            public int Read(float[] buffer, int offset, int count)
            {
                if (_source.CurrentTime >= _effectiveEnd)
                    return 0;

                // Despite its name, the value is floats per second (sample rate times channel
                // count), so the remaining time can be turned into a float count; for 44100 Hz
                // stereo it is 88200, and 10 ms left gives ceil(882) = 882 floats, which caps the
                // read.
                int channels = Math.Max(1, WaveFormat.SampleRate * WaveFormat.Channels);
                int remainingFloats = (int)Math.Ceiling((_effectiveEnd - _source.CurrentTime).TotalSeconds * channels);
                if (remainingFloats <= 0)
                    return 0;

                return _source.Read(buffer, offset, Math.Min(count, remainingFloats));
            }
        }

        /// <summary>
        /// Reduces a source with more than two channels to stereo by keeping only its first two
        /// channels of each frame; the other channels are dropped, not mixed in.
        /// </summary>
        private sealed class DownmixToStereoSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private float[] _sourceBuffer = Array.Empty<float>();

            public DownmixToStereoSampleProvider(ISampleProvider source)
            {
                _source = source;
            }

            public WaveFormat WaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(_source.WaveFormat.SampleRate, 2);

            public int Read(float[] buffer, int offset, int count)
            {
                int sourceChannels = _source.WaveFormat.Channels;
                // The output is interleaved stereo, so count / 2 frames are asked for, and each
                // needs sourceChannels floats from the source; for 6 channels and count 1024, 512
                // frames means 3072 source floats.
                int outputFrames = Math.Max(1, count / 2);
                int sourceCount = outputFrames * sourceChannels;
                // The scratch buffer only grows and is reused, so reads of the same size do not
                // allocate.
                if (_sourceBuffer.Length < sourceCount)
                    _sourceBuffer = new float[sourceCount];

                int sourceReadSamples = _source.Read(_sourceBuffer, 0, sourceCount);
                int framesRead = sourceReadSamples / sourceChannels;
                for (int frame = 0; frame < framesRead; frame++)
                {
                    int sourceBase = frame * sourceChannels;
                    float left = _sourceBuffer[sourceBase];
                    // A one-channel source is copied to both sides, although ConvertToMasterFormat
                    // only sends sources with more than two channels here.
                    float right = sourceChannels > 1 ? _sourceBuffer[sourceBase + 1] : left;
                    buffer[offset + (frame * 2)] = left;
                    buffer[offset + (frame * 2) + 1] = right;
                }

                // A partial last frame in the source read is dropped, so the result is always an
                // even number of floats.
                return framesRead * 2;
            }
        }

        /// <summary>
        /// The master mixer that A, a pending crossfade track, an overlay and the microphone are
        /// added to; ReadFully keeps it giving silence when no inputs are present, so the main
        /// device keeps running.
        /// </summary>
        private readonly MixingSampleProvider _mainMixer;
        private readonly MasterAudioProcessorSampleProvider _masterProcessor;
        private readonly VuMeterSampleProvider _mainMeter;
        private readonly PlayerStreamTapSampleProvider _mainTap;
        private readonly VolumeSampleProvider _mainLocalOutputVolume;
        /// <summary>
        /// The node the main device reads: the local volume stage, or the timing wrapper around it
        /// when validation was requested.
        /// </summary>
        private readonly ISampleProvider _mainOutputSource;
        /// <summary>
        /// Only set when validation was requested at construction; TryRecreateMainOutput hooks its
        /// OutputStopped handler when it is present.
        /// </summary>
        private readonly AudioValidationSession _audioValidation;
        private readonly PresetRepository _presetRepository = new PresetRepository();
        /// <summary>
        /// Drives MonitorPlayback every 100 ms for the life of the service.
        /// </summary>
        private readonly System.Threading.Timer _monitorTimer;

        /// <summary>
        /// The chain whose State is loaded from the preset repository on construction and saved
        /// back on Dispose.
        /// </summary>
        public AudioProcessorChain MasterProcessor => _masterProcessor.Chain;

        /// <summary>
        /// Main and cue devices; each may be null after a failed start or a cue teardown, so
        /// callers check before use.
        /// </summary>
        private WaveOutEvent? _mainOut;
        private WaveOutEvent? _outB;

        /// <summary>
        /// Device numbers are never negative because SetDevices clamps them to zero.
        /// </summary>
        private int _mainDevice;
        private int _cueDevice;

        /// <summary>
        /// Guards every field below; the timers and the cue PlaybackStopped handler take it too,
        /// from their own threads.
        /// </summary>
        private readonly object _sync = new object();

        private AudioFileReader? _readerA;
        private AudioFileReader? _readerB;
        private AudioFileReader? _overlayReader;

        private string? _pathA;
        private string? _pathB;

        /// <summary>
        /// The exact objects added to _mainMixer are kept so they can be removed again with
        /// RemoveMixerInput.
        /// </summary>
        private ISampleProvider? _mixerInputA;
        private ISampleProvider? _mixerInputOverlay;
        private ISampleProvider? _mixerInputMic;

        private PausableSampleProvider? _pauseA;
        private PausableSampleProvider? _pauseB;

        private VolumeSampleProvider? _volumeA;
        private VolumeSampleProvider? _volumeB;
        private VolumeSampleProvider? _volumeOverlay;
        private VolumeSampleProvider? _volumeMic;

        private VuMeterSampleProvider? _meterB;

        private bool _isAPlaying;
        private bool _isBPlaying;
        private bool _disposed;
        /// <summary>
        /// Set once A's end has been handled, or while a crossfade runs, so MonitorPlayback does
        /// not end A again.
        /// </summary>
        private bool _naturalEndAQueued;
        /// <summary>
        /// Set once the overlay end has been detected, so MonitorPlayback handles it only once.
        /// </summary>
        private bool _overlayEndQueued;

        /// <summary>
        /// Wall-clock start and expected end for A; DateTime.MinValue means no clock watch is
        /// armed, and the clock check skips that value.
        /// </summary>
        private DateTime _aStartedUtc = DateTime.MinValue;
        private DateTime _aExpectedEndUtc = DateTime.MinValue;
        /// <summary>
        /// Time of the previous monitor tick, used to measure how long output was stalled between
        /// ticks.
        /// </summary>
        private DateTime _lastMonitorUtc = DateTime.MinValue;
        /// <summary>
        /// Ducking fade state: the timer interpolates A's volume from _fadeFromVolume to
        /// _fadeToVolume over _fadeDurationMs, counted from _fadeStartUtc.
        /// </summary>
        private System.Threading.Timer? _duckingFadeTimer;
        private DateTime _fadeStartUtc = DateTime.MinValue;
        private float _fadeFromVolume = 1f;
        private float _fadeToVolume = 1f;
        private int _fadeDurationMs;
        /// <summary>
        /// Track crossfade state: _trackCrossfadeActive stays true from a successful
        /// CrossfadeAWithFile until CompleteTrackCrossfadeLocked or a cleanup clears it.
        /// </summary>
        private System.Threading.Timer? _trackCrossfadeTimer;
        private DateTime _trackCrossfadeStartUtc = DateTime.MinValue;
        private int _trackCrossfadeDurationMs;
        private bool _trackCrossfadeActive;
        /// <summary>
        /// The incoming track's nodes and trim while a crossfade runs; CompleteTrackCrossfadeLocked
        /// moves them into the A fields and clears them.
        /// </summary>
        private AudioFileReader? _crossfadeReaderA;
        private string? _crossfadePathA;
        private ISampleProvider? _crossfadeMixerInputA;
        private PausableSampleProvider? _crossfadePauseA;
        private VolumeSampleProvider? _crossfadeVolumeA;
        private TimeSpan _crossfadeTrimStartA = TimeSpan.Zero;
        private TimeSpan _crossfadeEffectiveEndA = TimeSpan.Zero;
        /// <summary>
        /// Expected wall-clock end of the overlay, and its trimmed end, used by MonitorPlayback's
        /// two end checks.
        /// </summary>
        private DateTime _overlayExpectedEndUtc = DateTime.MinValue;
        private TimeSpan _overlayEffectiveEnd = TimeSpan.Zero;
        /// <summary>
        /// Each active duck lowers A's target volume; _overlayDuckedAPlaybackVolume holds the
        /// overlay's level, and GetCurrentAPlaybackTargetVolumeLocked takes the lowest active one.
        /// </summary>
        private bool _overlayDuckingActive;
        private bool _micDuckingActive;
        private float _overlayDuckedAPlaybackVolume = 1f;

        /// <summary>
        /// User output levels, each clamped to 0..1; they are applied on sample-provider volume
        /// nodes while device volumes stay at 1.
        /// </summary>
        private float _mainOutputVolume = 1f;
        private float _cueOutputVolume = 1f;
        /// <summary>
        /// _normalAPlaybackVolume is A's undiminished level and _duckedAPlaybackVolume the
        /// microphone duck level, both in 0..1.
        /// </summary>
        private float _normalAPlaybackVolume = 1f;
        private float _duckedAPlaybackVolume = 1f;

        /// <summary>
        /// Trim points as absolute file positions; an end of zero means none, and the display and
        /// seek helpers treat it as the full length.
        /// </summary>
        private TimeSpan _trimStartA = TimeSpan.Zero;
        private TimeSpan _effectiveEndA = TimeSpan.Zero;
        private TimeSpan _trimStartB = TimeSpan.Zero;
        private TimeSpan _effectiveEndB = TimeSpan.Zero;

        /// <summary>
        /// Builds the fixed master chain once: mixer, master processor, main meter, stream tap,
        /// local output volume and, when validation is requested, a timing wrapper; then it starts
        /// the monitor timer and the main device.
        /// </summary>
        public PlaybackService()
        {
            bool validation = AudioValidationSession.Requested;
            _mainMixer = new MixingSampleProvider(MasterFormat)
            {
                ReadFully = true
            };

            _masterProcessor = new MasterAudioProcessorSampleProvider(_mainMixer, validation);
            // A saved processor state is used when it loads; otherwise the reason is logged and a
            // built-in preset is applied with GlobalBypass forced off.
            if (_presetRepository.TryLoadCurrent(out ProcessorState processorState, out string processorStatus))
            {
                _masterProcessor.Chain.State = processorState;
            }
            else
            {
                if (processorStatus != null) AppLogger.Warn("Audio processor persistence ignored: " + processorStatus);
                _masterProcessor.Chain.State = PresetRepository.CivijasPreset.State with { GlobalBypass = false };
            }
            // The meter sits after the processor, so MeterLevel and MainOutputLastReadTick reflect
            // the processed master signal.
            _mainMeter = new VuMeterSampleProvider(_masterProcessor);
            _mainTap = new PlayerStreamTapSampleProvider(_mainMeter, validation);
            _mainLocalOutputVolume = new VolumeSampleProvider(_mainTap)
            {
                Volume = _mainOutputVolume
            };

            // Without validation the device reads the local volume node directly; with it a
            // TimedSampleProvider is put in between, and the validation session is given the
            // processor, tap and timing nodes.
            _mainOutputSource = _mainLocalOutputVolume;
            if (validation)
            {
                TimedSampleProvider mainTiming = new TimedSampleProvider(_mainLocalOutputVolume);
                _mainOutputSource = mainTiming;
                _audioValidation = AudioValidationSession.TryStart(_masterProcessor, _mainTap, mainTiming);
            }

            // The first tick is after 150 ms, and every 100 ms after that.
            _monitorTimer = new System.Threading.Timer(_ => MonitorPlayback(), null, 150, 100);

            // The main device is started at once with an empty mixer, so it is already running
            // when the first source is added.
            TryRecreateMainOutput();

            AppLogger.Info("NEW_AUDIO_CORE | PlaybackService initialized | x64/local master mixer | old audio engine not used");
        }

        /// <summary>
        /// Switches the main and cue devices, rebuilding only the outputs whose number changed; on
        /// failure both numbers go back to their old values, the old outputs are rebuilt, and false
        /// is returned with a reason in status.
        /// </summary>
        public bool SetDevices(int main, int cue, out string status)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    status = LanguageManager.T("Audio servis je zatvoren.");
                    return false;
                }

                int oldMain = _mainDevice;
                int oldCue = _cueDevice;
                // Negative device numbers become 0.
                int newMain = Math.Max(0, main);
                int newCue = Math.Max(0, cue);
                bool mainChanged = oldMain != newMain;
                bool cueChanged = oldCue != newCue;
                _mainDevice = newMain;
                _cueDevice = newCue;

                try
                {
                    if (mainChanged)
                        TryRecreateMainOutput();
                    // TryRecreateMainOutput catches its own errors and leaves _mainOut null, so a
                    // null device is the sign of failure and is turned into an exception here to
                    // reach the rollback.
                    if (mainChanged && _mainOut == null)
                        throw new InvalidOperationException("Main output nije pokrenut.");
                    if (cueChanged)
                        TryRecreateCueOutputLocked();

                    status = $"Audio izlazi promenjeni. Main={_mainDevice}, Cue={_cueDevice}.";
                    AppLogger.Info($"AUDIO_DEVICE_CHANGE_DIAG | mainChanged={mainChanged}; cueChanged={cueChanged}; oldMain={oldMain}; newMain={_mainDevice}; oldCue={oldCue}; newCue={_cueDevice}; mainVol={_mainOutputVolume:0.000}; cueVol={_cueOutputVolume:0.000}");
                    return true;
                }
                catch (Exception ex)
                {
                    // The old numbers are restored before rebuilding, so the rebuild reopens the
                    // previous devices; errors during the rollback are ignored so the original
                    // message is still reported.
                    _mainDevice = oldMain;
                    _cueDevice = oldCue;
                    try
                    {
                        if (mainChanged)
                            TryRecreateMainOutput();
                        if (cueChanged)
                            TryRecreateCueOutputLocked();
                    }
                    catch
                    {
                    }
                    status = LanguageManager.T("Promena audio izlaza nije uspela, vraćen prethodni izlaz:") + " " + ex.Message;
                    AppLogger.Warn("AUDIO_DEVICE_CHANGE_DIAG | " + status);
                    return false;
                }
            }
        }

        /// <summary>
        /// Same as the overload with status, with the result and message discarded.
        /// </summary>
        public void SetDevices(int main, int cue)
        {
            SetDevices(main, cue, out _);
        }

        /// <summary>
        /// Replaces player A's track: the old one is unloaded without a TrackAStopped event, and
        /// the new one is added to the master mixer paused, so PlayA is needed to hear it.
        /// </summary>
        public void LoadA(string path, bool allowTrackFade = true, bool disableSilenceTrim = false)
        {
            AppLogger.SetLastAction("NEW_AUDIO_CORE LoadA start: " + path);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("Audio fajl ne postoji.", path);

            lock (_sync)
            {
                // This also cancels any pending crossfade, since StopAInternalLocked cleans that
                // up as well.
                StopAInternalLocked(raiseStopped: false);

                _readerA = new AudioFileReader(path);
                _pathA = path;
                ApplyBasicTrim(_readerA, disableSilenceTrim, out _trimStartA, out _effectiveEndA);

                // The reader starts at the trimmed start when one was found that lies inside the
                // file.
                if (_trimStartA > TimeSpan.Zero && _trimStartA < _readerA.TotalTime)
                    _readerA.CurrentTime = _trimStartA;

                // Node order matters: the end cut works on the raw reader position, and the
                // conversion comes before the limiter and tap so they see master-format stereo.
                ISampleProvider source = new EffectiveEndSampleProvider(_readerA, _effectiveEndA);
                source = ConvertToMasterFormat(source);
                source = new LimiterSampleProvider(source, 0.8f);
                source = new AutoDjStreamTapSampleProvider(source);
                _volumeA = new VolumeSampleProvider(source)
                {
                    Volume = GetCurrentAPlaybackTargetVolumeLocked()
                };
                // Loaded tracks start paused, so adding them to the mixer makes no sound until
                // PlayA.
                _pauseA = new PausableSampleProvider(_volumeA)
                {
                    Paused = true
                };
                _mixerInputA = _pauseA;
                _mainMixer.AddMixerInput(_mixerInputA);

                // A freshly loaded track counts as not playing and not yet ended.
                _isAPlaying = false;
                _naturalEndAQueued = false;

                AppLogger.Info($"NEW_AUDIO_CORE | Plejer A učitao: {Path.GetFileName(path)} | total={_readerA.TotalTime} | effectiveEnd={_effectiveEndA}");
            }
        }

        /// <summary>
        /// Replaces the cue track: the old cue pipeline and reader are torn down, and a new chain
        /// is built on its own device, paused and not yet started.
        /// </summary>
        public void LoadB(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("Cue audio fajl ne postoji.", path);

            lock (_sync)
            {
                // The old reader is disposed too, because a new file is loaded.
                StopBInternalLocked(disposeReader: true);

                _readerB = new AudioFileReader(path);
                _pathB = path;
                // Cue preview always plays the whole file; silence trim is skipped here.
                ApplyBasicTrim(_readerB, disableSilenceTrim: true, out _trimStartB, out _effectiveEndB);

                if (_trimStartB > TimeSpan.Zero && _trimStartB < _readerB.TotalTime)
                    _readerB.CurrentTime = _trimStartB;

                ISampleProvider source = new EffectiveEndSampleProvider(_readerB, _effectiveEndB);
                source = ConvertToMasterFormat(source);
                source = new LimiterSampleProvider(source, 0.8f);

                _volumeB = new VolumeSampleProvider(source)
                {
                    Volume = _cueOutputVolume
                };
                _pauseB = new PausableSampleProvider(_volumeB)
                {
                    Paused = true
                };
                // The cue path has its own meter and device and never passes through the master
                // mixer or processor, so previews never reach the braritec mix.
                _meterB = new VuMeterSampleProvider(_pauseB);

                // The cue device is initialized here but only started by PlayB.
                _outB = new WaveOutEvent
                {
                    DeviceNumber = _cueDevice,
                    DesiredLatency = 150,
                    NumberOfBuffers = 3
                };
                _outB.Volume = 1f;
                // The false argument keeps the output in float instead of converting to 16-bit.
                _outB.Init(_meterB, false);
                _outB.PlaybackStopped += OutB_PlaybackStopped;

                _isBPlaying = false;

                AppLogger.Info("NEW_AUDIO_CORE | Cue/B učitao: " + Path.GetFileName(path));
            }
        }

        public void WarmupTrackAnalysis(string path)
        {
        }

        /// <summary>
        /// Main level is applied on the local volume node after the meter and tap, so the meter and
        /// stream tap see the signal before this level; the device volume is kept at 1.
        /// </summary>
        public void SetMainOutputVolume(float volume)
        {
            lock (_sync)
            {
                _mainOutputVolume = Math.Clamp(volume, 0f, 1f);

                _mainLocalOutputVolume.Volume = _mainOutputVolume;

                if (_mainOut != null)
                    _mainOut.Volume = 1f;
            }
        }

        /// <summary>
        /// Cue level is applied on the cue volume node, if a cue track is loaded, while the cue
        /// device stays at volume 1.
        /// </summary>
        public void SetCueOutputVolume(float volume)
        {
            lock (_sync)
            {
                _cueOutputVolume = Math.Clamp(volume, 0f, 1f);

                if (_volumeB != null)
                    _volumeB.Volume = _cueOutputVolume;

                if (_outB != null)
                    _outB.Volume = 1f;
            }
        }

        /// <summary>
        /// Does nothing when no A track is loaded; otherwise it makes sure the main device runs,
        /// unpauses A and arms the wall-clock end watch from the current position.
        /// </summary>
        public void PlayA()
        {
            lock (_sync)
            {
                if (_readerA == null || _pauseA == null)
                    return;

                // The main device may have been lost, for example after a failed device switch, so
                // it is rebuilt or restarted before A is unpaused.
                EnsureMainOutputRunningLocked();
                _pauseA.Paused = false;
                _isAPlaying = true;
                _naturalEndAQueued = false;
                ArmAEndWatchLocked();

                AppLogger.Info($"NEW_AUDIO_CORE | Player A PlayA ok | current={CurrentTimeA} | total={TotalTimeA} | expectedEndUtc={_aExpectedEndUtc:O}");
            }
        }

        /// <summary>
        /// Holds A at its position with its nodes left in the mixer; the end-watch clock is
        /// cleared, and PlayA arms it again from the position it resumes at.
        /// </summary>
        public void PauseA()
        {
            lock (_sync)
            {
                // A running crossfade is finished at once, so the incoming track that the window
                // already shows is the one that is paused or stopped.
                if (_trackCrossfadeActive)
                    CompleteTrackCrossfadeLocked();

                if (_pauseA != null)
                    _pauseA.Paused = true;

                _isAPlaying = false;
                _aStartedUtc = DateTime.MinValue;
                _aExpectedEndUtc = DateTime.MinValue;
            }
        }

        public void StopA()
        {
            StopA(PlayerStopOrigin.Unknown, false);
        }

        /// <summary>
        /// Stops A but keeps the track loaded and rewinds it to its trimmed start, so a later PlayA
        /// replays it from the start; no TrackAStopped event is raised.
        /// </summary>
        public void StopA(PlayerStopOrigin origin, bool userRequested)
        {
            lock (_sync)
            {
                bool wasPlaying = _isAPlaying;
                bool hadReader = _readerA != null;
                TimeSpan beforePosition = _readerA?.CurrentTime ?? TimeSpan.Zero;
                TimeSpan beforeTotal = _readerA?.TotalTime ?? TimeSpan.Zero;

                if (_trackCrossfadeActive)
                    CompleteTrackCrossfadeLocked();

                if (_pauseA != null)
                    _pauseA.Paused = true;

                // The rewind target is the trimmed start when there is one, otherwise the start of
                // the file.
                if (_readerA != null)
                    _readerA.CurrentTime = _trimStartA > TimeSpan.Zero ? _trimStartA : TimeSpan.Zero;

                _isAPlaying = false;
                _naturalEndAQueued = false;
                _aStartedUtc = DateTime.MinValue;
                _aExpectedEndUtc = DateTime.MinValue;

                AppLogger.Info($"STABILITY_STOP_DIAG | PlayerA StopA | origin={origin}; userRequested={userRequested}; thread={Thread.CurrentThread.ManagedThreadId}; beforePlaying={wasPlaying}; beforeHasTrack={hadReader}; beforeCurrent={beforePosition}; beforeTotal={beforeTotal}; afterState=Stopped; track kept loaded for Play");
            }
        }

        /// <summary>
        /// Plays the loaded cue track, rebuilding the cue pipeline around the existing reader when
        /// an earlier stop or end tore it down.
        /// </summary>
        public void PlayB()
        {
            lock (_sync)
            {
                if (_readerB == null)
                    return;

                // Defensive recovery: STOP B intentionally tears down paused/meter/output nodes
                // while preserving the loaded reader. If Play is pressed before the user
                // reloads the cue track, the reader is still valid, but the pause provider and
                // WaveOutEvent were removed; calling Play on a null WaveOutEvent throws the
                // exact ArgumentNullException seen in logs.
                if (_pauseB == null || _volumeB == null || _meterB == null || _outB == null)
                {
                    RebuildCuePipelineFromCurrentReaderLocked(paused: true);
                }

                // The rebuild can leave these null, for example when it throws, and Play is then
                // skipped.
                if (_pauseB == null || _outB == null)
                    return;

                // A cue sitting within 100 ms of its end is rewound to its trimmed start, so Play
                // after a finished preview starts it again instead of ending at once.
                if (_effectiveEndB > TimeSpan.Zero && _readerB.CurrentTime >= _effectiveEndB - TimeSpan.FromMilliseconds(100))
                    _readerB.CurrentTime = _trimStartB > TimeSpan.Zero ? _trimStartB : TimeSpan.Zero;

                if (_volumeB != null)
                    _volumeB.Volume = _cueOutputVolume;

                if (_outB != null)
                    _outB.Volume = 1f;

                _pauseB.Paused = false;
                _isBPlaying = true;

                // The device is only started when it is not already playing; a device that was
                // paused resumes through Play.
                if (_outB.PlaybackState != PlaybackState.Playing)
                    _outB.Play();

                AppLogger.Info("CUE_PLAY_STOP_DIAG | PlayB | path=" + Path.GetFileName(_pathB ?? string.Empty) + $"; current={_readerB.CurrentTime}; total={_readerB.TotalTime}; mainVol={_mainOutputVolume:0.000}; cueVol={_cueOutputVolume:0.000}; mainDevice={_mainDevice}; cueDevice={_cueDevice}; mainState={_mainOut?.PlaybackState.ToString() ?? "null"}; cueState={_outB?.PlaybackState.ToString() ?? "null"}");
            }
        }

        public string? CurrentPathB
        {
            get
            {
                lock (_sync)
                    return _pathB;
            }
        }

        /// <summary>
        /// Pauses both the cue node and the cue device, keeping the reader position for the next
        /// PlayB.
        /// </summary>
        public void PauseB()
        {
            lock (_sync)
            {
                if (_pauseB != null)
                    _pauseB.Paused = true;

                if (_outB != null && _outB.PlaybackState == PlaybackState.Playing)
                    _outB.Pause();

                _isBPlaying = false;
            }
        }

        public void StopB()
        {
            lock (_sync)
            {
                // Stop is a cue operation and must not rebuild the A playback graph.
                // Keep the loaded cue reader, device and graph ready; only stop the
                // active cue playback.
                StopBKeepLoadedLocked();
            }
        }

        /// <summary>
        /// Tears down the cue device and nodes and disposes the reader, so HasTrackB becomes false
        /// and CurrentPathB null.
        /// </summary>
        public void StopBAndUnload()
        {
            lock (_sync)
            {
                StopBInternalLocked(disposeReader: true);
            }
        }

        /// <summary>
        /// Positions are relative to the trimmed start: with trimStart 2 s and effectiveEnd 200 s,
        /// SeekA(10 s) goes to 12 s in the file and SeekA(250 s) is clamped to 200 s.
        /// </summary>
        public void SeekA(TimeSpan position)
        {
            lock (_sync)
            {
                if (_readerA == null)
                    return;

                TimeSpan absolute = ClampTime(position + _trimStartA, _trimStartA, _effectiveEndA);
                _readerA.CurrentTime = absolute;
                _naturalEndAQueued = false;

                // The expected-end clock is rebuilt from the new position; otherwise the clock
                // check would end A at the old time.
                if (_isAPlaying)
                    ArmAEndWatchLocked();
            }
        }

        /// <summary>
        /// Same relative seek for the cue reader, clamped to its trimmed range; B has no clock
        /// watch, so nothing else is re-armed.
        /// </summary>
        public void SeekB(TimeSpan position)
        {
            lock (_sync)
            {
                if (_readerB == null)
                    return;

                _readerB.CurrentTime = ClampTime(position + _trimStartB, _trimStartB, _effectiveEndB);
            }
        }

        /// <summary>
        /// Plays a jingle or overlay over the master mix while A is ducked to the given percent;
        /// any earlier overlay is replaced without an event. It returns false on a missing file or
        /// any setup error, and in that case the overlay duck is cleared and A's level restored.
        /// </summary>
        public bool PlayOverlayOnMain(string path, int musicVolumePercentDuringMask, int fadeMilliseconds)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            lock (_sync)
            {
                try
                {
                    StopOverlayInternalLocked(raiseStopped: false);

                    _overlayReader = new AudioFileReader(path);
                    ApplyBasicTrim(_overlayReader, disableSilenceTrim: false, out TimeSpan trimStart, out TimeSpan effectiveEnd);

                    if (trimStart > TimeSpan.Zero)
                        _overlayReader.CurrentTime = trimStart;

                    _overlayEffectiveEnd = effectiveEnd;

                    // The overlay is cut with OffsetSampleProvider.Take only when the trimmed end
                    // is before the file end; the reader was already moved to trimStart, so Take
                    // is the trimmed length.
                    ISampleProvider overlaySource =
                        effectiveEnd < _overlayReader.TotalTime
                            ? new OffsetSampleProvider(_overlayReader)
                            {
                                Take = effectiveEnd - trimStart
                            }
                            : _overlayReader;

                    overlaySource = ConvertToMasterFormat(overlaySource);
                    overlaySource = new LimiterSampleProvider(overlaySource, 0.8f);

                    _volumeOverlay = new VolumeSampleProvider(overlaySource)
                    {
                        Volume = 1f
                    };

                    _mixerInputOverlay = _volumeOverlay;
                    _mainMixer.AddMixerInput(_mixerInputOverlay);
                    _overlayEndQueued = false;
                    _overlayDuckingActive = true;
                    // The percent is clamped to 0..100 and stored as a fraction, so 30 becomes
                    // 0.3.
                    _overlayDuckedAPlaybackVolume = Math.Clamp(musicVolumePercentDuringMask, 0, 100) / 100f;
                    // The clock end is the trimmed length from now, and MonitorPlayback's clock
                    // check uses it with a 500 ms margin.
                    _overlayExpectedEndUtc = DateTime.UtcNow + (effectiveEnd - trimStart);

                    // The fade goes to the combined target, so a stronger microphone duck that is
                    // already active stays in force.
                    StartAPlaybackVolumeFadeLocked(GetCurrentAPlaybackTargetVolumeLocked(), fadeMilliseconds, rememberNormal: false);
                    EnsureMainOutputRunningLocked();

                    AppLogger.Info($"NEW_AUDIO_CORE | Maska/upadica start: {Path.GetFileName(path)} | duck={musicVolumePercentDuringMask}%");
                    return true;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("NEW_AUDIO_CORE | Greška pri puštanju maske/upadice.", ex);
                    StopOverlayInternalLocked(raiseStopped: false);
                    _overlayDuckingActive = false;
                    _overlayExpectedEndUtc = DateTime.MinValue;
                    RestoreADuckingLocked(DuckingFadeMilliseconds);
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds a microphone source to the master mix at unity level after converting it to master
        /// format; any microphone attached before is detached first, so the mix holds at most one.
        /// </summary>
        public bool AttachMicrophoneToMasterMix(ISampleProvider microphoneSource, string inputName)
        {
            if (microphoneSource == null)
                return false;

            lock (_sync)
            {
                try
                {
                    DetachMicrophoneFromMasterMixLocked();

                    ISampleProvider converted = ConvertToMasterFormat(microphoneSource);
                    _volumeMic = new VolumeSampleProvider(converted)
                    {
                        Volume = 1f
                    };
                    _mixerInputMic = _volumeMic;
                    _mainMixer.AddMixerInput(_mixerInputMic);
                    EnsureMainOutputRunningLocked();

                    AppLogger.Info("NEW_AUDIO_CORE | Mikrofon zakačen na master mix: " + inputName);
                    return true;
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("NEW_AUDIO_CORE | Mikrofon nije zakačen na master mix: " + ex.Message);
                    return false;
                }
            }
        }

        public void DetachMicrophoneFromMasterMix()
        {
            lock (_sync)
            {
                DetachMicrophoneFromMasterMixLocked();
            }
        }

        /// <summary>
        /// Ducks A to the given percent while the microphone is active; if an overlay duck is
        /// lower, that lower level wins.
        /// </summary>
        public void BeginMicrophoneDucking(int musicVolumePercent, int fadeMilliseconds)
        {
            lock (_sync)
            {
                _micDuckingActive = true;
                _duckedAPlaybackVolume = Math.Clamp(musicVolumePercent, 0, 100) / 100f;
                StartAPlaybackVolumeFadeLocked(GetCurrentAPlaybackTargetVolumeLocked(), fadeMilliseconds, rememberNormal: false);
            }
        }

        /// <summary>
        /// Clears the microphone duck and fades A back to what remains: the overlay duck level if
        /// one is active, else the normal level.
        /// </summary>
        public void EndMicrophoneDucking(int fadeMilliseconds)
        {
            lock (_sync)
            {
                _micDuckingActive = false;
                RestoreADuckingLocked(fadeMilliseconds);
            }
        }

        /// <summary>
        /// Runs one monitor pass at once on the caller's thread, the same work the 100 ms timer
        /// does.
        /// </summary>
        public void UpdatePlaybackAutomation()
        {
            MonitorPlayback();
        }

        /// <summary>
        /// Starts a crossfade from A to the file loaded in cue B; the path is read under the lock
        /// and the file is checked after it is released.
        /// </summary>
        public bool CrossfadeFromAToB()
        {
            string? nextPath;
            lock (_sync)
            {
                nextPath = _pathB;
            }

            if (string.IsNullOrWhiteSpace(nextPath) || !File.Exists(nextPath))
                return false;

            // On success the cue player is unloaded, since its file now plays on A.
            bool ok = CrossfadeAWithFile(nextPath, CrossfadeDurationMs);
            if (ok)
                StopBAndUnload();

            return ok;
        }

        /// <summary>
        /// Starts a crossfade from the playing A track to a new file: the new track is added to the
        /// master mix at volume 0, and the 25 ms timer moves the weight from the old track to the
        /// new one. It returns false when A is not loaded and playing, when a crossfade is already
        /// running, or on any setup error.
        /// </summary>
        public bool CrossfadeAWithFile(string path, int fadeMilliseconds, bool disableSilenceTrim = false)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            lock (_sync)
            {
                if (_disposed)
                    return false;

                if (_readerA == null || _volumeA == null || _pauseA == null || !_isAPlaying)
                    return false;

                if (_trackCrossfadeActive)
                    return false;

                // Durations are clamped to 200..15000 ms, so 50 becomes 200 and 20000 becomes
                // 15000.
                fadeMilliseconds = Math.Clamp(fadeMilliseconds, 200, 15000);

                try
                {
                    // Any leftover pending track is removed and disposed before new pending fields
                    // are filled.
                    CleanupPendingCrossfadeLocked(removeFromMixer: true, disposeReader: true);

                    _crossfadeReaderA = new AudioFileReader(path);
                    _crossfadePathA = path;
                    ApplyBasicTrim(_crossfadeReaderA, disableSilenceTrim, out _crossfadeTrimStartA, out _crossfadeEffectiveEndA);

                    if (_crossfadeTrimStartA > TimeSpan.Zero && _crossfadeTrimStartA < _crossfadeReaderA.TotalTime)
                        _crossfadeReaderA.CurrentTime = _crossfadeTrimStartA;

                    ISampleProvider source = new EffectiveEndSampleProvider(_crossfadeReaderA, _crossfadeEffectiveEndA);
                    source = ConvertToMasterFormat(source);
                    source = new LimiterSampleProvider(source, 0.8f);
                    // The incoming track starts silent and unpaused, so it is already advancing in
                    // the mix when the first timer tick raises it.
                    _crossfadeVolumeA = new VolumeSampleProvider(source)
                    {
                        Volume = 0f
                    };
                    _crossfadePauseA = new PausableSampleProvider(_crossfadeVolumeA)
                    {
                        Paused = false
                    };
                    _crossfadeMixerInputA = _crossfadePauseA;
                    _mainMixer.AddMixerInput(_crossfadeMixerInputA);

                    _trackCrossfadeStartUtc = DateTime.UtcNow;
                    _trackCrossfadeDurationMs = fadeMilliseconds;
                    _trackCrossfadeActive = true;
                    // Set so MonitorPlayback does not end A, and so raise TrackAStopped, for the
                    // outgoing track while it fades out.
                    _naturalEndAQueued = true;

                    // The timer is created once with no schedule and reused; Change(0, 25) starts
                    // ticking at once, every 25 ms.
                    _trackCrossfadeTimer ??= new System.Threading.Timer(_ => UpdateTrackCrossfade(), null, Timeout.Infinite, Timeout.Infinite);
                    _trackCrossfadeTimer.Change(0, 25);

                    AppLogger.Info($"NEW_AUDIO_CORE_CROSSFADE | Start A crossfade | next={Path.GetFileName(path)} | durationMs={fadeMilliseconds}");
                    return true;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("NEW_AUDIO_CORE_CROSSFADE | Crossfade start failed", ex);
                    // A failed start leaves A as it was: the pending nodes are removed and the end
                    // watch is enabled again.
                    CleanupPendingCrossfadeLocked(removeFromMixer: true, disposeReader: true);
                    _trackCrossfadeActive = false;
                    _naturalEndAQueued = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops A with the Shutdown origin, keeping it loaded, and fully unloads the cue player.
        /// </summary>
        public void Stop()
        {
            StopA(PlayerStopOrigin.Shutdown, false);
            StopBAndUnload();
        }

        /// <summary>
        /// Display positions are relative to the trim: with trimStart 1.5 s, effectiveEnd 181.5 s
        /// and the reader at 31.5 s, CurrentTimeA is 30 s and TotalTimeA 180 s.
        /// </summary>
        public TimeSpan CurrentTimeA
        {
            get
            {
                lock (_sync)
                    return GetDisplayTime(_readerA, _trimStartA, _effectiveEndA);
            }
        }

        public TimeSpan TotalTimeA
        {
            get
            {
                lock (_sync)
                    return GetDisplayTotal(_readerA, _trimStartA, _effectiveEndA);
            }
        }

        public TimeSpan CurrentTimeB
        {
            get
            {
                lock (_sync)
                    return GetDisplayTime(_readerB, _trimStartB, _effectiveEndB);
            }
        }

        public TimeSpan TotalTimeB
        {
            get
            {
                lock (_sync)
                    return GetDisplayTotal(_readerB, _trimStartB, _effectiveEndB);
            }
        }

        /// <summary>
        /// Main meter levels are read from the master meter after the processor, so they include
        /// the overlay and microphone, not only A.
        /// </summary>
        public float MeterLevelLeftA => _mainMeter.LeftLevel;

        public float MeterLevelRightA => _mainMeter.RightLevel;

        public float MeterLevelA => Math.Max(_mainMeter.LeftLevel, _mainMeter.RightLevel);

        /// <summary>
        /// The meter's last read tick, which FreezeClockEndWhileOutputStalledLocked compares with
        /// Environment.TickCount64 to spot a stalled main device.
        /// </summary>
        public long MainOutputLastReadTick => _mainMeter.LastReadTick;

        /// <summary>
        /// Zero when no cue pipeline exists, for example after a stop or end has torn it down.
        /// </summary>
        public float MeterLevelB => _meterB == null ? 0f : Math.Max(_meterB.LeftLevel, _meterB.RightLevel);

        public bool HasTrackA
        {
            get
            {
                lock (_sync)
                    return _readerA != null;
            }
        }

        public bool HasTrackB
        {
            get
            {
                lock (_sync)
                    return _readerB != null;
            }
        }

        public bool IsTrackAPlaying
        {
            get
            {
                lock (_sync)
                    return _isAPlaying;
            }
        }

        /// <summary>
        /// "Playing" while A is playing, "Stopped" when a track is loaded but not playing, and null
        /// with nothing loaded.
        /// </summary>
        public string? PlaybackStateA
        {
            get
            {
                lock (_sync)
                    return _isAPlaying ? "Playing" : HasTrackA ? "Stopped" : null;
            }
        }

        /// <summary>
        /// Timer-driven end detection for A, the overlay and B; A and the overlay each end either
        /// by reader position or by a wall clock, so an end is still caught if the position stops
        /// moving.
        /// </summary>
        private void MonitorPlayback()
        {
            bool trackAEnded = false;
            bool overlayEnded = false;

            lock (_sync)
            {
                if (_disposed)
                    return;

                // This runs first, so a stall since the last tick pushes the clock deadlines out
                // before they are checked below.
                FreezeClockEndWhileOutputStalledLocked();

                if (_readerA != null && _isAPlaying && !_naturalEndAQueued && _effectiveEndA > TimeSpan.Zero)
                {
                    DateTime now = DateTime.UtcNow;
                    TimeSpan ra = _readerA.CurrentTime;
                    // With effectiveEnd 3:30.000, a position of 3:29.800 is within 250 ms and ends
                    // A; the clock check fires once now is 500 ms past _aExpectedEndUtc.
                    bool positionNearEnd = ra >= _effectiveEndA - TimeSpan.FromMilliseconds(250);
                    bool clockNearEnd = _aExpectedEndUtc != DateTime.MinValue &&
                                        now >= _aExpectedEndUtc.AddMilliseconds(500);

                    if (positionNearEnd || clockNearEnd)
                    {
                        _naturalEndAQueued = true;
                        AppLogger.Info($"NEW_AUDIO_CORE | A natural end detected | byPosition={positionNearEnd} | byClock={clockNearEnd} | current={ra} | effectiveEnd={_effectiveEndA}");
                        AppLogger.BlackBox($"BLACKBOX_AUDIO_A_NATURAL_END | path={_pathA}; byPosition={positionNearEnd}; byClock={clockNearEnd}; current={ra}; effectiveEnd={_effectiveEndA}; expectedEndUtc={_aExpectedEndUtc:O}");

                        // The finished track is unloaded here and the event is raised below, after
                        // the lock is released.
                        StopAInternalLocked(raiseStopped: false);
                        trackAEnded = true;
                    }
                }

                // An overlay ends by position within 150 ms of its end, or by the clock 500 ms
                // after its expected end; its duck is then cleared and A is faded back.
                if (_overlayReader != null && !_overlayEndQueued)
                {
                    DateTime now = DateTime.UtcNow;
                    // The stored trimmed end is used only when it is positive and inside the file;
                    // otherwise the file length is used.
                    TimeSpan overlayEnd = _overlayEffectiveEnd > TimeSpan.Zero && _overlayEffectiveEnd <= _overlayReader.TotalTime
                        ? _overlayEffectiveEnd
                        : _overlayReader.TotalTime;

                    bool overlayPositionNearEnd = _overlayReader.CurrentTime >= overlayEnd - TimeSpan.FromMilliseconds(150);
                    bool overlayClockNearEnd = _overlayExpectedEndUtc != DateTime.MinValue &&
                                               now >= _overlayExpectedEndUtc.AddMilliseconds(500);

                    if (overlayPositionNearEnd || overlayClockNearEnd)
                    {
                        _overlayEndQueued = true;
                        AppLogger.Info($"NEW_AUDIO_CORE_DUCKING | Overlay end detected | byPosition={overlayPositionNearEnd} | byClock={overlayClockNearEnd} | current={_overlayReader.CurrentTime} | total={_overlayReader.TotalTime}");
                        AppLogger.BlackBox($"BLACKBOX_OVERLAY_NATURAL_END | path={_pathA}; byPosition={overlayPositionNearEnd}; byClock={overlayClockNearEnd}; current={_overlayReader.CurrentTime}; total={_overlayReader.TotalTime}");

                        StopOverlayInternalLocked(raiseStopped: false);
                        _overlayDuckingActive = false;
                        _overlayExpectedEndUtc = DateTime.MinValue;
                        RestoreADuckingLocked(DuckingFadeMilliseconds);
                        overlayEnded = true;
                    }
                }
                else if (_overlayReader == null && _overlayDuckingActive)
                {
                    // Safety net: never keep A ducked once the overlay reader is gone.
                    AppLogger.Warn("NEW_AUDIO_CORE_DUCKING | Overlay ducking was active without overlay reader. Restoring music level.");
                    _overlayDuckingActive = false;
                    _overlayExpectedEndUtc = DateTime.MinValue;
                    RestoreADuckingLocked(DuckingFadeMilliseconds);
                }

                // B has no clock check; within 25 ms of its end its device and nodes are torn down
                // while the reader is kept, and the next PlayB rebuilds them and rewinds.
                if (_readerB != null && _isBPlaying && _effectiveEndB > TimeSpan.Zero)
                {
                    if (_readerB.CurrentTime >= _effectiveEndB - TimeSpan.FromMilliseconds(25))
                    {
                        StopBInternalLocked(disposeReader: false);
                        _isBPlaying = false;
                    }
                }
            }

            // Events are raised after the lock is released, so handlers run without holding _sync.
            if (trackAEnded)
                SafeRaiseTrackAStopped();

            if (overlayEnded)
                SafeRaiseOverlayStopped();
        }


        /// <summary>
        /// While the main device is not reading (no meter read for over a second), it moves the
        /// expected-end clocks forward by the time since the last tick, so a device stall does not
        /// end A or an overlay early by the clock.
        /// </summary>
        private void FreezeClockEndWhileOutputStalledLocked()
        {
            DateTime nowUtc = DateTime.UtcNow;
            TimeSpan monitorDelta = _lastMonitorUtc == DateTime.MinValue
                ? TimeSpan.Zero
                : nowUtc - _lastMonitorUtc;
            _lastMonitorUtc = nowUtc;

            long lastRead = _mainMeter.LastReadTick;
            // A tick of 0 means the meter has never been read, which does not count as a stall.
            bool outputStalled = lastRead != 0 &&
                                 Environment.TickCount64 - lastRead > 1000;

            // Gaps over 5 s between ticks are not added; a stall over two 100 ms ticks adds about
            // 100 ms each tick, and 2 s of stall moves the deadlines about 2 s.
            if (!outputStalled || monitorDelta <= TimeSpan.Zero || monitorDelta > TimeSpan.FromSeconds(5))
                return;

            if (_aExpectedEndUtc != DateTime.MinValue)
                _aExpectedEndUtc += monitorDelta;

            if (_overlayExpectedEndUtc != DateTime.MinValue)
                _overlayExpectedEndUtc += monitorDelta;
        }

        /// <summary>
        /// Public rebuild of the main device, optionally switching its number first; negative
        /// numbers are ignored, and the result says whether the new device is playing.
        /// </summary>
        public bool RecreateMainOutput(int? deviceNumber = null)
        {
            lock (_sync)
            {
                if (_disposed)
                    return false;

                if (deviceNumber.HasValue && deviceNumber.Value >= 0)
                    _mainDevice = deviceNumber.Value;

                TryRecreateMainOutput();
                return _mainOut != null && _mainOut.PlaybackState == PlaybackState.Playing;
            }
        }

        /// <summary>
        /// Fully unloads A: a pending crossfade is cancelled, A's input is removed from the mixer,
        /// the reader is disposed and all A state is reset.
        /// </summary>
        private void StopAInternalLocked(bool raiseStopped)
        {
            bool hadReader = _readerA != null;
            // The flag is cleared before the cleanup, so a crossfade timer tick that gets the lock
            // afterwards stops itself.
            _trackCrossfadeActive = false;
            CleanupPendingCrossfadeLocked(removeFromMixer: true, disposeReader: true);

            try
            {
                if (_mixerInputA != null)
                    _mainMixer.RemoveMixerInput(_mixerInputA);
            }
            catch
            {
            }

            try { _readerA?.Dispose(); } catch { }

            _readerA = null;
            _pathA = null;
            _mixerInputA = null;
            _pauseA = null;
            _volumeA = null;
            _trimStartA = TimeSpan.Zero;
            _effectiveEndA = TimeSpan.Zero;

            _isAPlaying = false;
            _aStartedUtc = DateTime.MinValue;
            _aExpectedEndUtc = DateTime.MinValue;

            // The event is queued to the thread pool so handlers run outside the lock; it is only
            // raised when a track was actually loaded.
            if (raiseStopped && hadReader)
                System.Threading.ThreadPool.QueueUserWorkItem(_ => SafeRaiseTrackAStopped());
        }

        private void StopBKeepLoadedLocked()
        {
            // Keep the already-loaded cue reader/output graph alive and simply move it to the start.
            // Do not dispose/recreate meter/pause/output and do not touch Player A mixer nodes.
            if (_readerB == null)
            {
                // With no reader there is nothing to keep, so the full teardown clears any
                // leftover nodes.
                StopBInternalLocked(disposeReader: true);
                return;
            }

            try
            {
                if (_pauseB != null)
                    _pauseB.Paused = true;

                _readerB.CurrentTime = _trimStartB > TimeSpan.Zero ? _trimStartB : TimeSpan.Zero;

                // Stopping the cue device keeps the device object, so PlayB can Play it again
                // without a rebuild.
                _outB?.Stop();
                if (_outB != null)
                    _outB.Volume = 1f;

                if (_volumeB != null)
                    _volumeB.Volume = _cueOutputVolume;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("CUE_PLAY_STOP_DIAG | StopB keep-loaded warning: " + ex.Message);
            }

            _isBPlaying = false;
            AppLogger.Info($"CUE_PLAY_STOP_DIAG | StopB keep loaded for Play | path={Path.GetFileName(_pathB ?? string.Empty)}; current={_readerB.CurrentTime}; total={_readerB.TotalTime}; cueVol={_cueOutputVolume:0.000}; cueDevice={_cueDevice}");
        }

        /// <summary>
        /// Rebuilds the cue nodes and device around the current reader and trim, keeping the reader
        /// position; the old device's handler is detached before it is disposed.
        /// </summary>
        private void RebuildCuePipelineFromCurrentReaderLocked(bool paused)
        {
            if (_readerB == null)
                return;

            try
            {
                if (_outB != null)
                    _outB.PlaybackStopped -= OutB_PlaybackStopped;
                _outB?.Stop();
                _outB?.Dispose();
            }
            catch
            {
            }

            ISampleProvider source = new EffectiveEndSampleProvider(_readerB, _effectiveEndB);
            source = ConvertToMasterFormat(source);
            source = new LimiterSampleProvider(source, 0.8f);

            _volumeB = new VolumeSampleProvider(source)
            {
                Volume = _cueOutputVolume
            };
            _pauseB = new PausableSampleProvider(_volumeB)
            {
                Paused = paused
            };
            _meterB = new VuMeterSampleProvider(_pauseB);

            _outB = new WaveOutEvent
            {
                DeviceNumber = _cueDevice,
                DesiredLatency = 150,
                NumberOfBuffers = 3
            };
            _outB.Volume = 1f;
            _outB.Init(_meterB, false);
            _outB.PlaybackStopped += OutB_PlaybackStopped;

            AppLogger.Info($"CUE_PLAY_STOP_DIAG | Cue pipeline rebuilt | paused={paused}; path={Path.GetFileName(_pathB ?? string.Empty)}; cueVol={_cueOutputVolume:0.000}; cueDevice={_cueDevice}");
        }

        /// <summary>
        /// Tears down the cue device and nodes; with disposeReader the reader, path and trim are
        /// cleared too, otherwise the reader stays for a later rebuild.
        /// </summary>
        private void StopBInternalLocked(bool disposeReader)
        {
            try
            {
                // The handler is detached first, so stopping this device does not run
                // OutB_PlaybackStopped for it.
                if (_outB != null)
                    _outB.PlaybackStopped -= OutB_PlaybackStopped;

                _outB?.Stop();
                _outB?.Dispose();
            }
            catch
            {
            }

            _outB = null;
            _pauseB = null;
            _volumeB = null;
            _meterB = null;
            _isBPlaying = false;

            if (disposeReader)
            {
                try { _readerB?.Dispose(); } catch { }
                _readerB = null;
                _pathB = null;
                _trimStartB = TimeSpan.Zero;
                _effectiveEndB = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Removes the overlay from the mixer and disposes its reader; the duck flag is left alone,
        /// so callers clear it and restore A's level themselves.
        /// </summary>
        private void StopOverlayInternalLocked(bool raiseStopped)
        {
            bool hadOverlay = _overlayReader != null;

            try
            {
                if (_mixerInputOverlay != null)
                    _mainMixer.RemoveMixerInput(_mixerInputOverlay);
            }
            catch
            {
            }

            try { _overlayReader?.Dispose(); } catch { }

            _overlayReader = null;
            _mixerInputOverlay = null;
            _volumeOverlay = null;
            _overlayEndQueued = false;

            if (raiseStopped && hadOverlay)
                System.Threading.ThreadPool.QueueUserWorkItem(_ => SafeRaiseOverlayStopped());
        }

        /// <summary>
        /// Removes the microphone input from the mix; with no microphone attached it only clears
        /// the fields.
        /// </summary>
        private void DetachMicrophoneFromMasterMixLocked()
        {
            try
            {
                if (_mixerInputMic != null)
                    _mainMixer.RemoveMixerInput(_mixerInputMic);
            }
            catch
            {
            }

            _mixerInputMic = null;
            _volumeMic = null;
        }

        /// <summary>
        /// Sets A's volume at once, clamped to 0..1, and with rememberNormal also stores it as the
        /// undiminished level that ducks are measured against.
        /// </summary>
        private void SetAPlaybackVolumeLocked(float volume, bool rememberNormal)
        {
            float clamped = Math.Clamp(volume, 0f, 1f);
            if (rememberNormal)
                _normalAPlaybackVolume = clamped;

            if (_volumeA != null)
                _volumeA.Volume = clamped;
        }

        /// <summary>
        /// The target is the lowest of the normal level and each active duck: normal 1.0,
        /// microphone duck 0.3 and overlay duck 0.5 give 0.3.
        /// </summary>
        private float GetCurrentAPlaybackTargetVolumeLocked()
        {
            float target = _normalAPlaybackVolume;
            if (_micDuckingActive)
                target = Math.Min(target, _duckedAPlaybackVolume);
            if (_overlayDuckingActive)
                target = Math.Min(target, _overlayDuckedAPlaybackVolume);
            return Math.Clamp(target, 0f, 1f);
        }

        /// <summary>
        /// Fades A to whatever target the current duck flags give, so a caller clears its own flag
        /// before calling this.
        /// </summary>
        private void RestoreADuckingLocked(int fadeMilliseconds = 0)
        {
            StartAPlaybackVolumeFadeLocked(GetCurrentAPlaybackTargetVolumeLocked(), fadeMilliseconds, rememberNormal: false);
        }

        /// <summary>
        /// Fades A's volume node to a target; the target is clamped to 0..1, and with
        /// rememberNormal it also becomes the new normal level.
        /// </summary>
        private void StartAPlaybackVolumeFadeLocked(float targetVolume, int fadeMilliseconds, bool rememberNormal)
        {
            float target = Math.Clamp(targetVolume, 0f, 1f);
            if (rememberNormal)
                _normalAPlaybackVolume = target;

            // With no A loaded only the remembered level changes; LoadA picks up the current
            // target when it builds the volume node.
            if (_volumeA == null)
                return;

            fadeMilliseconds = Math.Max(0, fadeMilliseconds);
            // Fades of 25 ms or less, one timer tick, are applied immediately.
            if (fadeMilliseconds <= 25)
            {
                _volumeA.Volume = target;
                return;
            }

            // The fade starts from A's current volume, so a fade that begins during another fade
            // continues from where that one had got to.
            _fadeFromVolume = _volumeA.Volume;
            _fadeToVolume = target;
            _fadeStartUtc = DateTime.UtcNow;
            _fadeDurationMs = fadeMilliseconds;

            _duckingFadeTimer ??= new System.Threading.Timer(_ => UpdateAPlaybackVolumeFade(), null, Timeout.Infinite, Timeout.Infinite);
            _duckingFadeTimer.Change(0, 25);
        }

        /// <summary>
        /// Runs every 25 ms and sets A's volume by linear interpolation: from 1.0 to 0.3 over 200
        /// ms, at 100 ms t is 0.5 and the volume 0.65; at t = 1 the timer stops itself.
        /// </summary>
        private void UpdateAPlaybackVolumeFade()
        {
            lock (_sync)
            {
                if (_disposed || _volumeA == null || _fadeDurationMs <= 0)
                {
                    try { _duckingFadeTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                    return;
                }

                double elapsed = (DateTime.UtcNow - _fadeStartUtc).TotalMilliseconds;
                float t = Math.Clamp((float)(elapsed / _fadeDurationMs), 0f, 1f);
                _volumeA.Volume = _fadeFromVolume + ((_fadeToVolume - _fadeFromVolume) * t);

                if (t >= 1f)
                {
                    try { _duckingFadeTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs every 25 ms and splits the current A target between the outgoing and incoming
        /// tracks: for 1200 ms at 300 ms, t is 0.25, so with target 1 the old track is at 0.75 and
        /// the new one at 0.25.
        /// </summary>
        private void UpdateTrackCrossfade()
        {
            lock (_sync)
            {
                if (_disposed || !_trackCrossfadeActive || _volumeA == null || _crossfadeVolumeA == null)
                {
                    try { _trackCrossfadeTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                    return;
                }

                double elapsed = (DateTime.UtcNow - _trackCrossfadeStartUtc).TotalMilliseconds;
                float t = Math.Clamp((float)(elapsed / Math.Max(1, _trackCrossfadeDurationMs)), 0f, 1f);
                float oldWeight = 1f - t;
                float newWeight = t;
                // The target is recomputed on each tick, so a duck that starts or ends during the
                // crossfade applies to both tracks.
                float target = GetCurrentAPlaybackTargetVolumeLocked();

                _volumeA.Volume = Math.Clamp(target * oldWeight, 0f, 1f);
                _crossfadeVolumeA.Volume = Math.Clamp(target * newWeight, 0f, 1f);

                if (t >= 1f)
                {
                    try { _trackCrossfadeTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                    CompleteTrackCrossfadeLocked();
                }
            }
        }

        /// <summary>
        /// Makes the incoming track player A: the old input is removed and its reader disposed, the
        /// pending nodes move into the A fields, and the end watch is armed from the new track's
        /// position.
        /// </summary>
        private void CompleteTrackCrossfadeLocked()
        {
            // If the pending nodes are incomplete, the crossfade is dropped, and A stays on the
            // old track with its end watch enabled again.
            if (!_trackCrossfadeActive || _crossfadeReaderA == null || _crossfadePauseA == null || _crossfadeVolumeA == null || _crossfadeMixerInputA == null)
            {
                CleanupPendingCrossfadeLocked(removeFromMixer: true, disposeReader: true);
                _trackCrossfadeActive = false;
                _naturalEndAQueued = false;
                return;
            }

            try
            {
                if (_mixerInputA != null)
                    _mainMixer.RemoveMixerInput(_mixerInputA);
            }
            catch
            {
            }

            try { _readerA?.Dispose(); } catch { }

            _readerA = _crossfadeReaderA;
            _pathA = _crossfadePathA;
            _mixerInputA = _crossfadeMixerInputA;
            _pauseA = _crossfadePauseA;
            _volumeA = _crossfadeVolumeA;
            _trimStartA = _crossfadeTrimStartA;
            _effectiveEndA = _crossfadeEffectiveEndA;

            _crossfadeReaderA = null;
            _crossfadePathA = null;
            _crossfadeMixerInputA = null;
            _crossfadePauseA = null;
            _crossfadeVolumeA = null;
            _crossfadeTrimStartA = TimeSpan.Zero;
            _crossfadeEffectiveEndA = TimeSpan.Zero;

            _trackCrossfadeActive = false;
            _isAPlaying = true;
            _naturalEndAQueued = false;
            // The new track's volume is set to the full current target, since the last tick may
            // have left it just under it.
            _volumeA.Volume = GetCurrentAPlaybackTargetVolumeLocked();
            ArmAEndWatchLocked();

            AppLogger.Info($"NEW_AUDIO_CORE_CROSSFADE | Completed | current={_readerA.CurrentTime} | total={_readerA.TotalTime}");
        }

        /// <summary>
        /// Stops the crossfade timer and clears the pending-track fields, optionally removing its
        /// mixer input and disposing its reader; _trackCrossfadeActive is left for callers to
        /// reset.
        /// </summary>
        private void CleanupPendingCrossfadeLocked(bool removeFromMixer, bool disposeReader)
        {
            try { _trackCrossfadeTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }

            if (removeFromMixer && _crossfadeMixerInputA != null)
            {
                try { _mainMixer.RemoveMixerInput(_crossfadeMixerInputA); } catch { }
            }

            if (disposeReader)
            {
                try { _crossfadeReaderA?.Dispose(); } catch { }
            }

            _crossfadeReaderA = null;
            _crossfadePathA = null;
            _crossfadeMixerInputA = null;
            _crossfadePauseA = null;
            _crossfadeVolumeA = null;
            _crossfadeTrimStartA = TimeSpan.Zero;
            _crossfadeEffectiveEndA = TimeSpan.Zero;
        }

        /// <summary>
        /// Sets the wall-clock deadline from the remaining track time: at 60 s of a track ending at
        /// 200 s, the expected end is now + 140 s; a position past the end gives now.
        /// </summary>
        private void ArmAEndWatchLocked()
        {
            if (_readerA == null)
            {
                _aStartedUtc = DateTime.MinValue;
                _aExpectedEndUtc = DateTime.MinValue;
                return;
            }

            TimeSpan end = _effectiveEndA > TimeSpan.Zero ? _effectiveEndA : _readerA.TotalTime;
            TimeSpan remaining = end - _readerA.CurrentTime;
            if (remaining < TimeSpan.Zero)
                remaining = TimeSpan.Zero;

            _aStartedUtc = DateTime.UtcNow;
            _aExpectedEndUtc = _aStartedUtc + remaining;
        }

        /// <summary>
        /// Replaces the main device with a fresh WaveOutEvent on _mainDevice reading the fixed
        /// master chain, and starts it; any error is logged and leaves _mainOut null instead of
        /// throwing.
        /// </summary>
        private void TryRecreateMainOutput()
        {
            try
            {
                try { _mainOut?.Stop(); } catch { }
                try { _mainOut?.Dispose(); } catch { }

                _mainLocalOutputVolume.Volume = _mainOutputVolume;

                _mainOut = new WaveOutEvent
                {
                    DeviceNumber = _mainDevice,
                    DesiredLatency = 150,
                    NumberOfBuffers = 3
                };
                // Device volume stays at 1, since the user's main level is applied by
                // _mainLocalOutputVolume inside the chain.
                _mainOut.Volume = 1f;
                if (_audioValidation != null)
                    _mainOut.PlaybackStopped += _audioValidation.OutputStopped;
                _mainOut.Init(_mainOutputSource, false);
                _mainOut.Play();

                AppLogger.Info($"CUE_MAIN_ISOLATION_DIAG | Main output recreated | device={_mainDevice}; mainVol={_mainOutputVolume:0.000}; waveOutVol=1.000");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("NEW_AUDIO_CORE | Main output nije pokrenut: " + ex.Message);
                try { _mainOut?.Dispose(); } catch { }
                _mainOut = null;
            }
        }

        /// <summary>
        /// Starts a main device that exists but is not playing, or builds a new one when there is
        /// none.
        /// </summary>
        private void EnsureMainOutputRunningLocked()
        {
            if (_mainOut == null)
            {
                TryRecreateMainOutput();
                return;
            }

            if (_mainOut.PlaybackState != PlaybackState.Playing)
                _mainOut.Play();
        }


        /// <summary>
        /// Moves an existing cue pipeline to the current cue device, reusing the meter and nodes
        /// and resuming playback if it was playing; with no cue pipeline it does nothing, and the
        /// next PlayB builds the device on the new number.
        /// </summary>
        private void TryRecreateCueOutputLocked()
        {
            if (_readerB == null || _pauseB == null || _meterB == null)
                return;

            bool wasPlaying = _isBPlaying;

            try
            {
                if (_outB != null)
                    _outB.PlaybackStopped -= OutB_PlaybackStopped;

                _outB?.Stop();
                _outB?.Dispose();
            }
            catch
            {
            }

            if (_volumeB != null)
                _volumeB.Volume = _cueOutputVolume;

            _outB = new WaveOutEvent
            {
                DeviceNumber = _cueDevice,
                DesiredLatency = 150,
                NumberOfBuffers = 3
            };
            _outB.Volume = 1f;
            _outB.Init(_meterB, false);

            AppLogger.Info($"CUE_MAIN_ISOLATION_DIAG | Cue output recreated | device={_cueDevice}; cueVol={_cueOutputVolume:0.000}; waveOutVol=1.000; wasPlaying={wasPlaying}");

            _outB.PlaybackStopped += OutB_PlaybackStopped;

            if (wasPlaying)
                _outB.Play();
        }

        /// <summary>
        /// Only records that the cue device stopped, on the device's callback thread, and logs any
        /// error; the pipeline is left as it is.
        /// </summary>
        private void OutB_PlaybackStopped(object? sender, StoppedEventArgs e)
        {
            lock (_sync)
                _isBPlaying = false;

            if (e.Exception != null)
            {
                AppLogger.Warn("NEW_AUDIO_CORE | Cue PlaybackStopped exception: " + e.Exception.Message);
                AppLogger.BlackBoxError("cue-player", "Cue PlaybackStopped exception", e.Exception);
            }
            else
            {
                AppLogger.BlackBox("BLACKBOX_CUE_STOPPED | no exception");
            }
        }

        /// <summary>
        /// Raises TrackAStopped and catches any handler exception, so a failing handler cannot
        /// break the monitor timer or the thread pool item.
        /// </summary>
        private void SafeRaiseTrackAStopped()
        {
            try
            {
                AppLogger.Info("NEW_AUDIO_CORE | TrackAStopped event");
                AppLogger.BlackBox("BLACKBOX_TRACK_A_STOPPED_RAISED | path=" + (_pathA ?? "null"));
                TrackAStopped?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Error("NEW_AUDIO_CORE | TrackAStopped handler error", ex);
            }
        }

        private void SafeRaiseOverlayStopped()
        {
            try
            {
                AppLogger.Info("NEW_AUDIO_CORE | OverlayPlaybackStopped event");
                AppLogger.BlackBox("BLACKBOX_OVERLAY_STOPPED_RAISED");
                OverlayPlaybackStopped?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Error("NEW_AUDIO_CORE | OverlayPlaybackStopped handler error", ex);
            }
        }

        /// <summary>
        /// TrackAStopped is raised for a natural end of A found by MonitorPlayback, not for StopA,
        /// PauseA, a reload or a crossfade.
        /// </summary>
        public event EventHandler? TrackAStopped;
        public event EventHandler? OverlayPlaybackStopped;

        /// <summary>
        /// Given a file path, returns trimmed start and end times, or null to play the whole file;
        /// ApplyBasicTrim calls it on the calling thread under _sync.
        /// </summary>
        public Func<string, (TimeSpan Start, TimeSpan End)?>? SilenceTrimProvider { get; set; }
        /// <summary>
        /// Fade length used by CrossfadeFromAToB, subject to the 200..15000 ms clamp.
        /// </summary>
        public int CrossfadeDurationMs { get; set; } = 1200;
        /// <summary>
        /// Fade length for bringing A back up after an overlay ends or fails.
        /// </summary>
        public int DuckingFadeMilliseconds { get; set; } = 200;
        public bool EnableTrackFade { get; set; } = true;

        /// <summary>
        /// When false, ApplyBasicTrim skips the provider and every file plays in full.
        /// </summary>
        public bool EnableSilenceTrim { get; set; } = true;
        public int SilenceTrimStartMaxMs { get; set; } = 5000;
        public int SilenceTrimEndMaxMs { get; set; } = 90000;

        // Linear amplitude; 0.020f is about -34 dBFS.
        public float SilenceThreshold { get; set; } = 0.020f;

        public int TailSilenceAutoNextSeconds { get; set; } = 3;
        public float TailSilencePlaybackThreshold { get; set; } = 0.006f;
        public int TailSilenceWatchdogWindowSeconds { get; set; } = 90;

        /// <summary>
        /// Returns the file's full range unless trimming is on and the provider gives a usable
        /// range; a provider exception also falls back to the full file.
        /// </summary>
        private void ApplyBasicTrim(AudioFileReader reader, bool disableSilenceTrim, out TimeSpan trimStart, out TimeSpan effectiveEnd)
        {
            trimStart = TimeSpan.Zero;
            effectiveEnd = reader.TotalTime;

            if (disableSilenceTrim || !EnableSilenceTrim || SilenceTrimProvider == null)
                return;

            try
            {
                var trim = SilenceTrimProvider(reader.FileName);
                if (trim == null)
                    return;

                var (start, end) = trim.Value;
                // A range is used only when start is not negative, end is within the file and end
                // is after start; anything else plays the full file.
                if (start < TimeSpan.Zero || end > reader.TotalTime || end <= start)
                    return;

                trimStart = start;
                effectiveEnd = end;
                AppLogger.Info($"SILENCE_TRIM | {Path.GetFileName(reader.FileName)} | start={trimStart.TotalSeconds:0.0}s | end={effectiveEnd.TotalSeconds:0.0}s | total={reader.TotalTime.TotalSeconds:0.0}s");
            }
            catch (Exception ex)
            {
                trimStart = TimeSpan.Zero;
                effectiveEnd = reader.TotalTime;
                AppLogger.Warn("SILENCE_TRIM | provider greška (pesma ide cela): " + ex.Message);
            }
        }

        /// <summary>
        /// Clamps a time to [min, max], where max of zero or less means no upper limit; with min 2
        /// s and max 0, 500 s stays 500 s.
        /// </summary>
        private static TimeSpan ClampTime(TimeSpan value, TimeSpan min, TimeSpan max)
        {
            if (max <= TimeSpan.Zero)
                max = TimeSpan.MaxValue;

            if (value < min)
                return min;

            if (value > max)
                return max;

            return value;
        }

        /// <summary>
        /// Reader position minus the trim start, kept within zero and the display total.
        /// </summary>
        private static TimeSpan GetDisplayTime(AudioFileReader? reader, TimeSpan trimStart, TimeSpan effectiveEnd)
        {
            if (reader == null)
                return TimeSpan.Zero;

            TimeSpan rel = reader.CurrentTime - trimStart;
            TimeSpan total = GetDisplayTotal(reader, trimStart, effectiveEnd);

            if (rel < TimeSpan.Zero)
                rel = TimeSpan.Zero;

            if (rel > total)
                rel = total;

            return rel;
        }

        /// <summary>
        /// Trimmed length: the effective end (or the file length when none) minus the trim start,
        /// never below zero.
        /// </summary>
        private static TimeSpan GetDisplayTotal(AudioFileReader? reader, TimeSpan trimStart, TimeSpan effectiveEnd)
        {
            if (reader == null)
                return TimeSpan.Zero;

            TimeSpan end = effectiveEnd > TimeSpan.Zero ? effectiveEnd : reader.TotalTime;
            TimeSpan result = end - trimStart;

            return result > TimeSpan.Zero ? result : TimeSpan.Zero;
        }

        /// <summary>
        /// Turns any source into master format: mono is duplicated to stereo, more than two
        /// channels keep the first two, and any other sample rate is resampled to 44100 Hz; it
        /// throws if the result is still not stereo.
        /// </summary>
        private static ISampleProvider ConvertToMasterFormat(ISampleProvider source)
        {
            if (source.WaveFormat.Channels == 1)
                source = new MonoToStereoSampleProvider(source);
            else if (source.WaveFormat.Channels > 2)
                source = new DownmixToStereoSampleProvider(source);
            if (source.WaveFormat.SampleRate != MasterFormat.SampleRate)
                source = new WdlResamplingSampleProvider(source, MasterFormat.SampleRate);

            if (source.WaveFormat.Channels != 2)
                throw new InvalidOperationException($"Unsupported channel count after conversion: {source.WaveFormat.Channels}");

            return source;
        }

        /// <summary>
        /// Runs once: the disposed flag is set first, so the timer callbacks and public methods
        /// that check it return without acting; then the timers are disposed, all sources and
        /// outputs are torn down, and the processor state is saved.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                _disposed = true;
            }

            // The timers are disposed outside the lock; a callback that is already running takes
            // _sync, sees _disposed and returns.
            try { _monitorTimer.Dispose(); } catch { }
            _audioValidation?.Dispose();
            try { _duckingFadeTimer?.Dispose(); } catch { }
            try { _trackCrossfadeTimer?.Dispose(); } catch { }

            lock (_sync)
            {
                StopAInternalLocked(raiseStopped: false);
                StopBInternalLocked(disposeReader: true);
                StopOverlayInternalLocked(raiseStopped: false);
                DetachMicrophoneFromMasterMixLocked();

                try { _mainOut?.Stop(); } catch { }
                try { _mainOut?.Dispose(); } catch { }
                _mainOut = null;
            }

            try
            {
                // The processor chain state is saved after playback is torn down; a failed save is
                // only logged.
                _presetRepository.SaveCurrent(_masterProcessor.Chain.State);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Audio processor persistence save failed: " + ex.Message);
            }
        }
    }
}
