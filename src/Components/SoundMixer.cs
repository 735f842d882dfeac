/*
 * Mixes audio tracks on one timeline. File tracks are built into per-track sample chains, summed
 * in a 48 kHz stereo mixer and played through one WaveOutEvent. Microphone tracks run their own
 * WASAPI capture-to-output chain outside that mixer. The playhead clock is a stopwatch plus a
 * stored offset: pause, seek and rebuild tear the master chain down, and StartPlayback rebuilds it
 * from the offset. Activate must run first, since it builds the commands, reopens saved sources
 * and hooks the timers and the TakeRecorder; Deactivate undoes all of it. While the TakeRecorder
 * plays a take, the mixer hides its own tracks and plays temporary tracks fed by
 * RecordedAudioProvider.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Newtonsoft.Json;
using CalvaVo.Utilities;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using AudioFileReader = NAudio.Wave.AudioFileReader;
using Microsoft.Win32;
using System.Windows.Threading;

namespace CalvaVo.Components
{
	// Central mixer component — audio-only timeline strip with per-track source/playback UI.
	// Each track is backed by a single source (file or microphone).
	// The timeline is the authoritative clock; master output can start/stop at any playhead position.

	[JsonObject(MemberSerialization.OptIn)]
	class SoundMixer : Component
	{
		/// <summary>
		/// Holds the user's tracks and, during take playback, the temporary take tracks as well;
		/// TracksSerialized filters the temporary ones out when saving.
		/// </summary>
		public ObservableCollection<AudioTrack> Tracks { get; } = new();
		/// <summary>
		/// Kept in 0..1 by the MasterVolume setter and applied to two places: the master chain and
		/// each mic chain's own master stage, because mic audio never passes through the mixer.
		/// </summary>
		private float _masterVolume = 1.0f;
		private bool _isPlaying;
		private double _playheadSeconds;
		/// <summary>
		/// The master output device, guarded by _playbackLock. Every start path stops and disposes
		/// the previous instance before creating a new one, and every teardown path sets it back to
		/// null.
		/// </summary>
		private WaveOutEvent _masterOutput;
		/// <summary>
		/// A new mixer is built on each start and set to null on each teardown, so inputs are never
		/// carried over from one run to the next.
		/// </summary>
		private MixingSampleProvider _mixer;
		private VolumeSampleProvider _masterVolumeProvider;
		/// <summary>
		/// True between EnterTakePlayback and ExitTakePlayback; while it is set, StartPlayback,
		/// PausePlayback, StopPlayback, SeekTo and RebuildPlaybackIfActive all return at once.
		/// </summary>
		private bool _isTakePlayback;
		/// <summary>
		/// Runs only while something is playing and moves the playhead about every 30 ms; the audio
		/// itself is clocked by the output device.
		/// </summary>
		private readonly DispatcherTimer _timelineTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
		/// <summary>
		/// Started in Activate and stopped only in Deactivate, so meters keep decaying after
		/// playback stops and live mic meters keep updating.
		/// </summary>
		private readonly DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(33) }; // ~30 fps
		private readonly Stopwatch _stopwatch = new();
		/// <summary>
		/// The playhead position is _stopwatch.Elapsed plus this offset. For example, after a pause
		/// at 12.5 s and 2 s of further play, the position is 14.5 s; StartPlayback resets the
		/// stopwatch and relies on the offset alone.
		/// </summary>
		private TimeSpan _playbackOffset = TimeSpan.Zero;
		private bool _isLooping = true;
		/// <summary>
		/// Starts at the same 30 s floor that RecalcTimelineDuration applies.
		/// </summary>
		private double _timelineDurationSeconds = 30.0;

		// Microphone device list — shared across all track dropdowns
		public ObservableCollection<string> MicDevices { get; } = new();
		/// <summary>
		/// Parallel to MicDevices by index, since RefreshMicDevices fills both in the same loop. A
		/// dropdown index therefore names the same device in both lists until the next refresh.
		/// </summary>
		internal List<string> MicDeviceIds { get; } = new();

		// Temporary tracks created while a recorded take is played back
		private readonly List<AudioTrack> _playbackTracks = new();
		/// <summary>
		/// Maps each temporary take track to its recorded-audio source; it is filled and cleared
		/// together with _playbackTracks.
		/// </summary>
		private readonly Dictionary<AudioTrack, RecordedAudioProvider> _playbackProviders = new();

		// Persisted state
		[JsonProperty("Tracks")]
		private AudioTrack[] TracksSerialized
		{
			// Tracks of type TakePlayback are filtered out, so temporary take tracks are never
			// written to the project.
			get => Tracks.Where(t => t.SourceType != AudioSourceType.TakePlayback).ToArray();
			set
			{
				// Appends rather than replaces, and a null array adds nothing. Deserialized tracks
				// carry only metadata until Activate reopens their files and microphones.
				foreach (var track in value ?? Array.Empty<AudioTrack>())
					Tracks.Add(track);
			}
		}

		[JsonProperty]
		public float MasterVolume
		{
			get => _masterVolume;
			set
			{
				// Out-of-range input is clamped: setting 1.5 stores 1.0. A change smaller than
				// 0.001 raises no notification and touches no provider.
				float clamped = Math.Clamp(value, 0f, 1f);
				if (Math.Abs(_masterVolume - clamped) > 0.001f)
				{
					_masterVolume = clamped;
					OnPropertyChanged(nameof(MasterVolume));
					if (_masterVolumeProvider is not null)
						_masterVolumeProvider.Volume = clamped;
					// Each mic chain has its own output device, so the master gain has to be
					// pushed into every mic track separately.
					foreach (var track in Tracks)
						if (track.MicMasterVolumeProvider is not null)
							track.MicMasterVolumeProvider.Volume = clamped;
				}
			}
		}

		public SoundMixer(SceneEntity owner) : base(owner) { }

		/// <summary>
		/// Used when loading from JSON; the base receives a placeholder SceneEntity built with a
		/// null argument.
		/// </summary>
		[JsonConstructor]
		private SoundMixer() : base(new SceneEntity(null)) { }

		public bool IsTakePlaybackActive => _isTakePlayback;

		public bool IsPlaying
		{
			get => _isPlaying;
			set { if (_isPlaying != value) { _isPlaying = value; OnPropertyChanged(nameof(IsPlaying)); } }
		}

		public bool IsLooping
		{
			get => _isLooping;
			set { if (_isLooping != value) { _isLooping = value; OnPropertyChanged(nameof(IsLooping)); } }
		}

		public double TimelineDurationSeconds
		{
			get => _timelineDurationSeconds;
			set
			{
				if (Math.Abs(_timelineDurationSeconds - value) > 0.001)
				{
					_timelineDurationSeconds = value;
					OnPropertyChanged(nameof(TimelineDurationSeconds));
					OnPropertyChanged(nameof(TimelineDurationDisplay));
				}
			}
		}

		/// <summary>
		/// Formatted as minutes, seconds and hundredths: 75.5 s displays as "01:15.50".
		/// </summary>
		public string TimelineDurationDisplay => TimeSpan.FromSeconds(TimelineDurationSeconds).ToString(@"mm\:ss\.ff");

		public double PlayheadSeconds
		{
			get => _playheadSeconds;
			set
			{
				// The 0.001 s tolerance keeps timer ticks with no real movement from raising three
				// property notifications.
				if (Math.Abs(_playheadSeconds - value) > 0.001)
				{
					_playheadSeconds = value;
					OnPropertyChanged(nameof(PlayheadSeconds));
					OnPropertyChanged(nameof(PlayheadNormalized));
					OnPropertyChanged(nameof(PlayheadDisplay));
				}
			}
		}

		public double PlayheadNormalized
		{
			// A 0..1 position for a slider. With a playhead of 15 s on a 30 s timeline this gives
			// 0.5, and a zero duration gives 0 so there is no division by zero.
			get => TimelineDurationSeconds > 0 ? PlayheadSeconds / TimelineDurationSeconds : 0;
			// Only moves the displayed playhead (15 s for 0.5 on a 30 s timeline). What the audio
			// actually plays is set by _playbackOffset, which SeekTo changes.
			set { if (TimelineDurationSeconds > 0) PlayheadSeconds = value * TimelineDurationSeconds; }
		}

		public string PlayheadDisplay => TimeSpan.FromSeconds(PlayheadSeconds).ToString(@"mm\:ss\.ff");

		public ICommand AddTrackCommand { get; private set; }
		public ICommand RemoveTrackCommand { get; private set; }
		public ICommand LoadFileCommand { get; private set; }
		public ICommand LoadMicCommand { get; private set; }
		public ICommand ClearSourceCommand { get; private set; }
		public ICommand PlayPauseCommand { get; private set; }
		public ICommand StopCommand { get; private set; }
		public ICommand MoveTrackUpCommand { get; private set; }
		public ICommand MoveTrackDownCommand { get; private set; }

		public override void Activate()
		{
			base.Activate();

			// Commands are created here rather than in the constructor, so they exist only after
			// activation; InitCommands ends by notifying the view about some of them.
			InitCommands();
			// The device list has to be current before mic tracks are restored below, because a
			// restore is attempted only for IDs found in MicDeviceIds.
			RefreshMicDevices();
			foreach (var track in Tracks)
			{
				// Handlers are attached for every track, including tracks whose source fails to
				// reopen below.
				track.VolumeChanged += OnTrackVolumeChanged;
				track.MuteChanged += OnTrackMuteChanged;

				// A saved file that is missing or fails to open resets the track to no source and
				// logs it; activation still continues with the other tracks.
				if (track.SourceType == AudioSourceType.File && track.FilePath is not null)
				{
					try
					{
						if (File.Exists(track.FilePath))
						{
							track.FileReader = new AudioFileReader(track.FilePath);
						}
						else
						{
							Logger.Log(MessageType.Warning, $"SoundMixer: File not found on load — '{track.FilePath}'");
							track.SourceType = AudioSourceType.None;
							track.SourceName = null;
							track.FilePath = null;
						}
					}
					catch (Exception ex)
					{
						Logger.Log(MessageType.Error, $"SoundMixer: Failed to reload file '{track.FilePath}' — {ex.Message}");
						track.SourceType = AudioSourceType.None;
						track.SourceName = null;
						track.FilePath = null;
					}
				}
				if (track.SourceType == AudioSourceType.Microphone && track.MicDeviceId is not null)
				{
					// A mic is restored only when its saved ID belongs to a currently active
					// capture device; if not, its saved fields stay as they are.
					if (MicDeviceIds.IndexOf(track.MicDeviceId) >= 0)
					{
						try
						{
							using var enumerator = new MMDeviceEnumerator();
							var device = enumerator.GetDevice(track.MicDeviceId);
							// Uses the same capture settings as SetMicSource. The buffer holds at
							// most 100 ms, and with DiscardOnBufferOverflow set, data that does
							// not fit is dropped instead of raising an error.
							track.WasapiCap = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 10);
							track.MicBuffer = new BufferedWaveProvider(track.WasapiCap.WaveFormat)
							{
								BufferDuration = TimeSpan.FromMilliseconds(100),
								DiscardOnBufferOverflow = true
							};
							track.WasapiCap.DataAvailable += track.OnMicDataAvailable;
							track.WasapiCap.StartRecording();

							// Rebuild the WASAPI output chain
							StartMicOutput(track);
							Logger.Log(MessageType.Info, $"SoundMixer: Restored mic '{track.SourceName}' on {track.Name}");
						}
						catch (Exception ex)
						{
							Logger.Log(MessageType.Warning, $"SoundMixer: Could not restore mic '{track.SourceName}' — {ex.Message}");
						}
					}
					else
					{
						// Device gone — keep metadata, user can see it was configured
						Logger.Log(MessageType.Warning, $"SoundMixer: Mic device '{track.SourceName}' not found, track preserved as metadata only");
					}
				}
			}
			// Sets the timeline length from the file tracks that reopened successfully.
			RecalcTimelineDuration();
			_timelineTimer.Tick += OnTimelineTick;
			_meterTimer.Tick += OnMeterTick;
			_meterTimer.Start();
			// Hooks the TakeRecorder last, once tracks and timers are ready for take playback to
			// take over.
			SubscribeToTakeRecorder();
		}

		public override void Deactivate()
		{
			base.Deactivate();

			// Take mode is left first, so the temporary take tracks are removed from Tracks before
			// the per-track teardown loop below.
			if (_isTakePlayback)
				ExitTakePlayback();

			UnsubscribeFromTakeRecorder();

			_timelineTimer.Stop();
			_timelineTimer.Tick -= OnTimelineTick;
			_meterTimer.Stop();
			_meterTimer.Tick -= OnMeterTick;

			// Resets the clock and releases the master chain under the lock that the start, pause
			// and seek paths also take.
			lock (_playbackLock)
			{
				_stopwatch.Stop();
				_stopwatch.Reset();
				_playbackOffset = TimeSpan.Zero;
				IsPlaying = false;
				if (_masterOutput is not null) { try { _masterOutput.Stop(); } catch { } _masterOutput.Dispose(); _masterOutput = null; }
				_masterVolumeProvider = null;
				_mixer = null;
			}

			var stopTasks = new List<Task>();
			foreach (var track in Tracks)
			{
				track.VolumeChanged -= OnTrackVolumeChanged;
				track.MuteChanged -= OnTrackMuteChanged;

				// Each track's output and capture are copied to locals and its fields are cleared
				// at once; the objects themselves are stopped and disposed later on the thread
				// pool.
				var output = track.MicOutput;
				var cap = track.WasapiCap;
				track.MicOutput = null;
				track.MicVolumeProvider = null;
				track.MicMasterVolumeProvider = null;
				track.FileVolumeProvider = null;
				track.ActiveTap = null;
				if (cap is not null)
					cap.DataAvailable -= track.OnMicDataAvailable;
				track.WasapiCap = null;
				track.MicBuffer = null;
				track.FileReader?.Dispose();
				track.FileReader = null;

				if (output is not null || cap is not null)
				{
					// Each track's Stop/Dispose calls run as their own task so devices are stopped
					// in parallel; for a capture, the DataAvailable handler was already removed
					// above.
					stopTasks.Add(Task.Run(() =>
					{
						if (output is not null)
						{
							try { output.Stop(); } catch { }
							output.Dispose();
						}
						if (cap is not null)
						{
							try { cap.StopRecording(); } catch { }
							cap.Dispose();
						}
					}));
				}
			}
			// Waits at most 3 s in total for every device task; if the wait times out, Deactivate
			// carries on without them.
			if (stopTasks.Count > 0)
				Task.WhenAll(stopTasks).Wait(TimeSpan.FromSeconds(3));

			// A later Activate therefore starts with an empty track list unless tracks are
			// deserialized again.
			Tracks.Clear();
		}

		// --- Commands ---

		private void InitCommands()
		{
			// The name comes from the current count, so adding to a list of 2 gives "Track 3" even
			// if that name is already taken.
			AddTrackCommand = new RelayCommand<object>(_ =>
			{
				var track = new AudioTrack { Name = $"Track {Tracks.Count + 1}" };
				Tracks.Add(track);
				RecalcTimelineDuration();

				// Undo clears and disposes the track and removes it; redo adds the same instance
				// back.
				Project.UndoRedo.Add(new UndoRedoAction(
					undo: () => { ClearTrackSource(track); track.Dispose(); Tracks.Remove(track); RecalcTimelineDuration(); },
					redo: () => { Tracks.Add(track); RecalcTimelineDuration(); },
					name: $"Add {track.Name}"));
			});

			// A snapshot is taken before the source is cleared so that undo can reopen the same
			// file or mic.
			RemoveTrackCommand = new RelayCommand<AudioTrack>(track =>
			{
				if (track is null) return;
				int idx = Tracks.IndexOf(track);
				var snapshot = CaptureTrackSnapshot(track);
				ClearTrackSource(track);
				track.Dispose();
				Tracks.Remove(track);
				RecalcTimelineDuration();

				// Undo inserts at the old index capped by the current count: a track removed from
				// index 3 goes back at index 2 when only 2 tracks remain.
				Project.UndoRedo.Add(new UndoRedoAction(
					undo: () => { Tracks.Insert(Math.Min(idx, Tracks.Count), track); RestoreTrackSnapshot(track, snapshot); RecalcTimelineDuration(); },
					redo: () => { ClearTrackSource(track); track.Dispose(); Tracks.Remove(track); RecalcTimelineDuration(); },
					name: $"Remove {track.Name}"));
			});

			LoadFileCommand = new RelayCommand<AudioTrack>(track =>
			{
				if (track is null) return;
				var dlg = new OpenFileDialog
				{
					Filter = "Audio Files (*.wav;*.mp3;*.flac;*.ogg;*.aac;*.wma)|*.wav;*.mp3;*.flac;*.ogg;*.aac;*.wma|All Files (*.*)|*.*",
					Title = "Load Audio File"
				};
				// A cancelled dialog records no undo step and leaves the track unchanged.
				if (dlg.ShowDialog() == true)
				{
					var oldSnapshot = CaptureTrackSnapshot(track);
					string filePath = dlg.FileName;
					SetFileSource(track, filePath);

					Project.UndoRedo.Add(new UndoRedoAction(
						undo: () => { ClearTrackSource(track); RestoreTrackSnapshot(track, oldSnapshot); },
						redo: () => { SetFileSource(track, filePath); },
						name: $"Load file on {track.Name}"));
				}
			});

			// Expects an object[] holding an AudioTrack and an int device index; any other
			// parameter shape is ignored without logging.
			LoadMicCommand = new RelayCommand<object>(param =>
			{
				if (param is not object[] args || args.Length != 2) return;
				if (args[0] is not AudioTrack track) return;
				if (args[1] is not int deviceIndex) return;

				var oldSnapshot = CaptureTrackSnapshot(track);
				// The device index refers to the current MicDeviceIds order. Redo finds the device
				// again by its ID, since the list may have been refreshed since.
				string deviceId = MicDeviceIds.ElementAtOrDefault(deviceIndex);
				SetMicSource(track, deviceIndex);

				Project.UndoRedo.Add(new UndoRedoAction(
					undo: () => { ClearTrackSource(track); RestoreTrackSnapshot(track, oldSnapshot); },
					redo: () => { SetMicSource(track, MicDeviceIds.IndexOf(deviceId)); },
					name: $"Load mic on {track.Name}"));
			});

			ClearSourceCommand = new RelayCommand<AudioTrack>(track =>
			{
				if (track is null) return;
				var oldSnapshot = CaptureTrackSnapshot(track);
				ClearTrackSource(track);

				// Undo only needs RestoreTrackSnapshot, which clears the track itself before
				// reopening the saved source.
				Project.UndoRedo.Add(new UndoRedoAction(
					undo: () => { RestoreTrackSnapshot(track, oldSnapshot); },
					redo: () => { ClearTrackSource(track); },
					name: $"Clear source on {track.Name}"));
			});

			// A single toggle: Play resumes from _playbackOffset, which holds the paused position
			// or 0 after Stop.
			PlayPauseCommand = new RelayCommand<object>(_ =>
			{
				if (IsPlaying)
					PausePlayback();
				else
					StartPlayback();
			});

			StopCommand = new RelayCommand<object>(_ => StopPlayback());

			// Reordering records no undo step; the first track cannot move up and the last cannot
			// move down.
			MoveTrackUpCommand = new RelayCommand<AudioTrack>(track =>
			{
				if (track is null) return;
				int idx = Tracks.IndexOf(track);
				if (idx > 0) Tracks.Move(idx, idx - 1);
			});

			MoveTrackDownCommand = new RelayCommand<AudioTrack>(track =>
			{
				if (track is null) return;
				int idx = Tracks.IndexOf(track);
				if (idx >= 0 && idx < Tracks.Count - 1) Tracks.Move(idx, idx + 1);
			});

			// A loaded project's view has bound to this mixer before Activate made the commands.
			OnPropertyChanged(nameof(AddTrackCommand));
			OnPropertyChanged(nameof(PlayPauseCommand));
			OnPropertyChanged(nameof(StopCommand));
		}

		public void RefreshMicDevices()
		{
			MicDevices.Clear();
			MicDeviceIds.Clear();

			using var enumerator = new MMDeviceEnumerator();
			// Lists active capture endpoints only, so disabled or unplugged microphones never
			// appear in the list.
			foreach (var dev in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
			{
				MicDevices.Add(dev.FriendlyName);
				MicDeviceIds.Add(dev.ID);
			}
		}

		// --- Source Management ---

		private void SetFileSource(AudioTrack track, string filePath)
		{
			// Clearing first releases any previous reader or mic and detaches the handlers; they
			// are attached again only once the file has opened.
			ClearTrackSource(track);
			try
			{
				track.FileReader = new AudioFileReader(filePath);
				track.FilePath = filePath;
				track.SourceType = AudioSourceType.File;
				track.SourceName = Path.GetFileName(filePath);
				track.DurationSeconds = track.FileReader.TotalTime.TotalSeconds;
				// The trim is reset to the whole file, so a file of 42.3 s gets a trim of 0..42.3
				// s; RestoreTrackSnapshot puts saved trims back afterwards.
				track.TrimInSeconds = 0;
				track.TrimOutSeconds = track.DurationSeconds;
				track.VolumeChanged += OnTrackVolumeChanged;
				track.MuteChanged += OnTrackMuteChanged;
				RecalcTimelineDuration();
				// If the mix is running, it is rebuilt from the current position so the new file
				// joins at once.
				RebuildPlaybackIfActive();
				Logger.Log(MessageType.Info, $"SoundMixer: Loaded file '{track.SourceName}' on {track.Name}");
			}
			catch (Exception ex)
			{
				Logger.Log(MessageType.Error, $"SoundMixer: Failed to load file — {ex.Message}");
				// On failure the track is cleared again, leaving it with no source and no handlers
				// attached.
				ClearTrackSource(track);
			}
		}

		private void SetMicSource(AudioTrack track, int deviceIndex)
		{
			ClearTrackSource(track);

			// The index is checked only after the clear, so an invalid index leaves the track
			// empty rather than unchanged.
			if (deviceIndex < 0 || deviceIndex >= MicDeviceIds.Count) { Logger.Log(MessageType.Error, "SoundMixer: Invalid mic device index"); return; }

			try
			{
				using var enumerator = new MMDeviceEnumerator();
				var device = enumerator.GetDevice(MicDeviceIds[deviceIndex]);
				track.WasapiCap = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 10);
				var captureFormat = track.WasapiCap.WaveFormat;
				track.MicBuffer = new BufferedWaveProvider(captureFormat)
				{
					BufferDuration = TimeSpan.FromMilliseconds(100),
					DiscardOnBufferOverflow = true
				};
				track.WasapiCap.DataAvailable += track.OnMicDataAvailable;
				track.WasapiCap.StartRecording();

				// The source fields are set only after capture has started, so a failure in the
				// capture setup never leaves a mic ID on the track.
				track.MicDeviceId = MicDeviceIds[deviceIndex];
				track.SourceType = AudioSourceType.Microphone;
				// Falls back to a generated name such as "Mic 2" when MicDevices is shorter than
				// MicDeviceIds.
				track.SourceName = deviceIndex < MicDevices.Count ? MicDevices[deviceIndex] : $"Mic {deviceIndex}";
				// Mic tracks have zero duration and trims, and RecalcTimelineDuration counts file
				// tracks only, so a mic never lengthens the timeline.
				track.DurationSeconds = 0;
				track.TrimInSeconds = 0;
				track.TrimOutSeconds = 0;

				// Start a WASAPI shared output stream for this track
				StartMicOutput(track);

				track.VolumeChanged += OnTrackVolumeChanged;
				track.MuteChanged += OnTrackMuteChanged;

				Logger.Log(MessageType.Info, $"SoundMixer: Mic '{track.SourceName}' on {track.Name} (WASAPI shared)");
			}
			catch (Exception ex)
			{
				Logger.Log(MessageType.Error, $"SoundMixer: Failed to open mic — {ex.Message}");
				ClearTrackSource(track);
			}
		}

		private void StartMicOutput(AudioTrack track)
		{
			if (track.MicBuffer is null) return;

			try
			{
				// The live chain runs buffer, then samples, then track volume, then tap, then
				// master volume, then WasapiOut, and has nothing to do with the timeline clock.
				ISampleProvider provider = track.MicBuffer.ToSampleProvider();

				if (provider.WaveFormat.SampleRate != 48000)
					provider = new WdlResamplingSampleProvider(provider, 48000);
				if (provider.WaveFormat.Channels == 1)
					provider = new MonoToStereoSampleProvider(provider);

				// Mute is expressed as a volume of 0 here, whereas file tracks that are muted are
				// left out of the mix entirely.
				var micVolProvider = new VolumeSampleProvider(provider) { Volume = track.IsMuted ? 0f : track.Volume };
				track.MicVolumeProvider = micVolProvider;

				// Tap feeds the VU meter and forwards raw samples to the track's listeners
				var tap = new TappedSampleProvider(
					micVolProvider,
					track.RaiseAudioDataArrived,
					() => track.Pan,
					track.RaiseRawAudioDataArrived);
				track.ActiveTap = tap;

				var micMasterVol = new VolumeSampleProvider(tap) { Volume = MasterVolume };
				track.MicMasterVolumeProvider = micMasterVol;

				// Shared mode with event sync, matching the capture stream
				track.MicOutput = new WasapiOut(AudioClientShareMode.Shared, true, 10);
				track.MicOutput.Init(micMasterVol);
				track.MicOutput.Play();
			}
			catch (Exception ex)
			{
				Logger.Log(MessageType.Error, $"SoundMixer: Failed to start mic output — {ex.Message}");
			}
		}

		/// <summary>
		/// Applies the same mapping to whichever chain exists: muted gives 0, otherwise
		/// track.Volume.
		/// </summary>
		private void OnTrackVolumeChanged(object sender, EventArgs e)
		{
			if (sender is not AudioTrack track) return;
			if (track.FileVolumeProvider is not null) track.FileVolumeProvider.Volume = track.IsMuted ? 0f : track.Volume;
			if (track.MicVolumeProvider is not null) track.MicVolumeProvider.Volume = track.IsMuted ? 0f : track.Volume;
		}

		/// <summary>
		/// Shares the logic of OnTrackVolumeChanged, so volume and mute changes end up in the same
		/// state.
		/// </summary>
		private void OnTrackMuteChanged(object sender, EventArgs e)
		{
			if (sender is not AudioTrack track) return;
			if (track.FileVolumeProvider is not null) track.FileVolumeProvider.Volume = track.IsMuted ? 0f : track.Volume;
			if (track.MicVolumeProvider is not null) track.MicVolumeProvider.Volume = track.IsMuted ? 0f : track.Volume;
		}

		private void ClearTrackSource(AudioTrack track)
		{
			// Unsubscribe first to prevent callbacks firing on a half-disposed track
			track.VolumeChanged -= OnTrackVolumeChanged;
			track.MuteChanged -= OnTrackMuteChanged;

			// Microphone teardown is left to the track. This method then resets every
			// source-related field, whatever the previous source was. A running mix reads the file
			// reader on the audio thread, so its output is stopped before the reader is disposed.
			track.StopMic();
			// The stop runs under _playbackLock, and only in regular playback; take mode is left
			// alone.
			if (IsPlaying && !_isTakePlayback) lock (_playbackLock) _masterOutput?.Stop();
			track.FileReader?.Dispose();
			track.FileReader = null;
			track.FilePath = null;
			track.FileVolumeProvider = null;
			track.MicMasterVolumeProvider = null;
			track.ActiveTap = null;
			track.MicDeviceId = null;
			track.SourceType = AudioSourceType.None;
			track.SourceName = null;
			track.DurationSeconds = 0;
			track.TrimInSeconds = 0;
			track.TrimOutSeconds = 0;
			track.LevelLeft = 0;
			track.LevelRight = 0;
			RecalcTimelineDuration();
			// IsPlaying is still true after the stop above, so the rebuild restarts the mix from
			// the current position without this track's old source.
			RebuildPlaybackIfActive();
		}

		// --- Timeline ---

		private void RecalcTimelineDuration()
		{
			// The timeline is at least 30 s. A file track with offset 10 and trim 2..27 ends at 10
			// + 25 = 35, so the result is 35 even if the other tracks end earlier.
			double maxEnd = 30.0;
			foreach (var track in Tracks)
			{
				if (track.SourceType == AudioSourceType.File && track.DurationSeconds > 0)
				{
					double trackEnd = track.TimelineOffsetSeconds + (track.TrimOutSeconds - track.TrimInSeconds);
					if (trackEnd > maxEnd) maxEnd = trackEnd;
				}
			}
			TimelineDurationSeconds = maxEnd;
		}

		// --- Playback ---

		private readonly object _playbackLock = new();

		/// <summary>
		/// The guard makes a second Play a no-op, and regular playback cannot start during take
		/// mode.
		/// </summary>
		public void StartPlayback()
		{
			if (IsPlaying || _isTakePlayback) return;

			lock (_playbackLock)
			{
				try
				{
					double startOffset = _playbackOffset.TotalSeconds;
					// With ReadFully set, the mixer keeps producing silence after its inputs run
					// out, so the output plays until the timeline timer stops or loops it.
					_mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)) { ReadFully = true };

					foreach (var track in Tracks)
					{
						// Microphone output is handled separately
						if (track.SourceType == AudioSourceType.Microphone) continue;

						// Take playback uses a different path — skip regular mixer setup for those tracks
						if (track.SourceType == AudioSourceType.TakePlayback) continue;

						var provider = BuildTrackProvider(track, startOffset);
						if (provider is not null)
							_mixer.AddMixerInput(provider);
					}

					_masterVolumeProvider = new VolumeSampleProvider(_mixer) { Volume = MasterVolume };
					// A paused output is released before the new one replaces it.
					if (_masterOutput is not null) { try { _masterOutput.Stop(); } catch { } _masterOutput.Dispose(); }
					// 150 ms of device latency; the timeline timer follows the stopwatch, not the
					// device position.
					_masterOutput = new WaveOutEvent { DesiredLatency = 150 };
					_masterOutput.Init(_masterVolumeProvider);
					_masterOutput.Play();

					// The stopwatch restarts from zero on each start, because _playbackOffset
					// already holds where this run began.
					_stopwatch.Reset();
					_stopwatch.Start();
					IsPlaying = true;
					_timelineTimer.Start();

					Logger.Log(MessageType.Info, "SoundMixer: Playback started");
				}
				catch (Exception ex)
				{
					Logger.Log(MessageType.Error, $"SoundMixer: Playback start failed — {ex.Message}");
					// The lock is re-entrant on the same thread, so calling StopPlayback, which
					// takes it again, does not deadlock; the offset is reset to 0.
					StopPlayback();
				}
			}
		}

		public void PausePlayback()
		{
			if (!IsPlaying || _isTakePlayback) return;

			lock (_playbackLock)
			{
				_stopwatch.Stop();
				// Folds the run time into the offset: an offset of 5 s plus 3.2 s elapsed stores
				// 8.2 s, which is where the next start resumes.
				_playbackOffset += _stopwatch.Elapsed;
				_stopwatch.Reset();
				// The output is only paused here; the next StartPlayback disposes it and builds a
				// fresh chain.
				_masterOutput?.Pause();
				IsPlaying = false;
				_timelineTimer.Stop();
			}
		}

		public void StopPlayback()
		{
			if (_isTakePlayback) return;
			lock (_playbackLock)
			{
				_timelineTimer.Stop();
				_stopwatch.Stop();
				_stopwatch.Reset();
				// Stop returns the clock to 0, unlike Pause, which keeps the position.
				_playbackOffset = TimeSpan.Zero;
				IsPlaying = false;

				if (_masterOutput is not null)
				{
					try { _masterOutput.Stop(); } catch { }
					_masterOutput.Dispose();
					_masterOutput = null;
				}
				_masterVolumeProvider = null;
				_mixer = null;

				foreach (var track in Tracks)
				{
					track.FileVolumeProvider = null;
					// Don't null ActiveTap for mic tracks — their live tap keeps streaming
					if (track.SourceType != AudioSourceType.Microphone)
					{
						track.ActiveTap = null;
						track.LevelLeft = 0;
						track.LevelRight = 0;
					}
				}

				PlayheadSeconds = 0;
			}
		}

		public void SeekTo(double seconds)
		{
			if (_isTakePlayback) return;
			// Clamped to the timeline: seeking to 40 s on a 35 s timeline goes to 35 s, and
			// negative values go to 0.
			seconds = Math.Clamp(seconds, 0, TimelineDurationSeconds);
			bool wasPlaying = IsPlaying;

			lock (_playbackLock)
			{
				_timelineTimer.Stop();
				_stopwatch.Stop();
				_stopwatch.Reset();
				IsPlaying = false;

				if (_masterOutput is not null)
				{
					try { _masterOutput.Stop(); } catch { }
					_masterOutput.Dispose();
					_masterOutput = null;
				}
				_masterVolumeProvider = null;
				_mixer = null;

				foreach (var track in Tracks)
				{
					track.FileVolumeProvider = null;
					if (track.SourceType != AudioSourceType.Microphone)
						track.ActiveTap = null;
				}
			}

			// The new offset is stored outside the lock; a paused mixer just keeps it for the next
			// Play, with its paused output already disposed.
			_playbackOffset = TimeSpan.FromSeconds(seconds);
			PlayheadSeconds = seconds;

			// Playback restarts only if it was running, and StartPlayback then rebuilds every file
			// chain at the new position.
			if (wasPlaying)
				StartPlayback();
		}

		private void RebuildPlaybackIfActive()
		{
			if (!IsPlaying || _isTakePlayback) return;

			// The position is read before the stopwatch is reset: 4 s elapsed on a 10 s offset
			// gives 14 s.
			double savedOffset = (_stopwatch.Elapsed + _playbackOffset).TotalSeconds;

			lock (_playbackLock)
			{
				_timelineTimer.Stop();
				_stopwatch.Stop();
				_stopwatch.Reset();
				IsPlaying = false;

				if (_masterOutput is not null)
				{
					try { _masterOutput.Stop(); } catch { }
					_masterOutput.Dispose();
					_masterOutput = null;
				}
				_masterVolumeProvider = null;
				_mixer = null;

				foreach (var track in Tracks)
				{
					track.FileVolumeProvider = null;
					if (track.SourceType != AudioSourceType.Microphone)
						track.ActiveTap = null;
				}
			}

			_playbackOffset = TimeSpan.FromSeconds(savedOffset);
			PlayheadSeconds = savedOffset;
			StartPlayback();
		}

		private void OnTimelineTick(object sender, EventArgs e)
		{
			// In take mode the playhead simply mirrors the recorder's playback time, converted
			// from ms to seconds.
			if (_isTakePlayback) {
				var takeRecorder = Project.Instance?.GetComponent<TakeRecorder>();
				if (takeRecorder is not null) PlayheadSeconds = takeRecorder.CurrentPlaybackTime.TotalMilliseconds / 1000.0;

				return;
			}

			// Uses the same clock formula as the pause and rebuild paths.
			double elapsed = (_stopwatch.Elapsed + _playbackOffset).TotalSeconds;

			// With a 30 s timeline, an elapsed time of 30.02 s ends the pass. Looping stops and
			// starts again from 0; otherwise playback stops, and StopPlayback puts the playhead
			// back to 0.
			if (elapsed >= TimelineDurationSeconds)
			{
				if (IsLooping)
				{
					StopPlayback();
					_playbackOffset = TimeSpan.Zero;
					PlayheadSeconds = 0;
					StartPlayback();
				}
				else
				{
					StopPlayback();
				}
				return;
			}

			PlayheadSeconds = elapsed;
		}

		private void OnMeterTick(object sender, EventArgs e)
		{
			foreach (var track in Tracks)
			{
				var tap = track.ActiveTap;
				if (tap is not null)
				{
					var (left, right) = tap.ReadAndResetPeaks();
					// Instant rise (max), smooth fall (decay)
					track.LevelLeft = Math.Max(left, track.LevelLeft * 0.75f);
					track.LevelRight = Math.Max(right, track.LevelRight * 0.75f);
				}
				else
				{
					// With no tap, levels fall the same way and snap to 0 below 0.005, so an idle
					// meter settles at exactly zero.
					track.LevelLeft *= 0.75f;
					track.LevelRight *= 0.75f;
					if (track.LevelLeft < 0.005f) track.LevelLeft = 0f;
					if (track.LevelRight < 0.005f) track.LevelRight = 0f;
				}
			}
		}


		/// <summary>
		/// Places a file clip on the timeline from its offset and trims. It seeks the track's
		/// single reader and, as side effects, sets FileVolumeProvider and ActiveTap so volume
		/// changes and meters reach this chain.
		/// </summary>
		private ISampleProvider? BuildTrackProvider(AudioTrack track, double timelinePositionSeconds)
		{
			// Mute silences all track audio — return null so no provider is mixed in
			if (track.IsMuted) return null;

			ISampleProvider? source = null;

			// Example: offset 10, trim 2..12, so the clip covers 10..20 on the timeline. A
			// playhead at 20 or later returns null.
			if (track.SourceType == AudioSourceType.File && track.FileReader is not null)
			{
				double trimmedDuration = track.TrimOutSeconds - track.TrimInSeconds;
				double clipStart = track.TimelineOffsetSeconds;
				double clipEnd = clipStart + trimmedDuration;

				// Skip source entirely if the playhead is beyond this clip — no Seek/Take calls.
				if (timelinePositionSeconds >= clipEnd)
					return null;

				// A playhead at 4 puts the reader at 2 s, delays the audio by 6 s and takes 10 s
				// of it.
				if (timelinePositionSeconds <= clipStart)
				{
					track.FileReader.CurrentTime = TimeSpan.FromSeconds(track.TrimInSeconds);
					double delay = clipStart - timelinePositionSeconds;
					source = new OffsetSampleProvider(track.FileReader)
					{
					DelayBy = TimeSpan.FromSeconds(delay),
						Take = TimeSpan.FromSeconds(trimmedDuration)
					};
				}
				else
				{
					// A playhead at 15 gives elapsed 5, so the reader seeks to 2 + 5 = 7 s and 5 s
					// remain; the seek is clamped to the file length.
					double elapsed = timelinePositionSeconds - clipStart;
					double seekSeconds = track.TrimInSeconds + elapsed;
					seekSeconds = Math.Clamp(seekSeconds, 0, track.FileReader.TotalTime.TotalSeconds);
					track.FileReader.CurrentTime = TimeSpan.FromSeconds(seekSeconds);
					double remaining = trimmedDuration - elapsed;
					source = new OffsetSampleProvider(track.FileReader)
					{
					SkipOver = TimeSpan.Zero,
						Take = TimeSpan.FromSeconds(remaining)
					};
				}

			}
			// Microphone tracks use a separate path — don't include them in the playback mixer.
			// They continue streaming regardless of playback state (see StartMicOutput).

			if (source is null) return null;

			// Normalize format
			if (source.WaveFormat.SampleRate != 48000)
				source = new WdlResamplingSampleProvider(source, 48000);
			if (source.WaveFormat.Channels == 1)
				source = new MonoToStereoSampleProvider(source);

			// Per-track volume
			var volProvider = new VolumeSampleProvider(source) { Volume = track.Volume };
			// Muted tracks returned earlier, so track.Volume is used directly here;
			// OnTrackVolumeChanged later updates this provider.
			track.FileVolumeProvider = volProvider;

			var tap = new TappedSampleProvider(
				volProvider,
				track.RaiseAudioDataArrived,
				() => track.Pan,
				track.RaiseRawAudioDataArrived);
			track.ActiveTap = tap;
			return tap;
		}

		// --- Change Handling ---

		private record TrackSnapshot(
			AudioSourceType SourceType,
			string? SourceName,
			string? FilePath,
			string? MicDeviceId,
			float Volume,
			bool IsMuted,
			float Pan,
			double DurationSeconds,
			double TrimInSeconds,
			double TrimOutSeconds,
			double TimelineOffsetSeconds);

		/// <summary>
		/// Stores only plain values, no readers or devices, so a snapshot stays usable after the
		/// track's audio objects are disposed.
		/// </summary>
		private TrackSnapshot CaptureTrackSnapshot(AudioTrack track)
		{
			return new TrackSnapshot(
				track.SourceType, track.SourceName, track.FilePath, track.MicDeviceId,
				track.Volume, track.IsMuted, track.Pan,
				track.DurationSeconds, track.TrimInSeconds, track.TrimOutSeconds, track.TimelineOffsetSeconds);
		}

		private void RestoreTrackSnapshot(AudioTrack track, TrackSnapshot snap)
		{
			// Clearing first means every restore starts from an empty track, whatever it held
			// before.
			ClearTrackSource(track);

			switch (snap.SourceType)
			{
				case AudioSourceType.File when snap.FilePath is not null:
					SetFileSource(track, snap.FilePath);
					break;
				case AudioSourceType.Microphone when snap.MicDeviceId is not null:
					// The device list is refreshed before the lookup because indexes may have
					// changed since the snapshot was taken, while the ID does not.
					RefreshMicDevices();
					int idx = MicDeviceIds.IndexOf(snap.MicDeviceId);
					if (idx >= 0)
					{
						SetMicSource(track, idx);
					}
					else
					{
						// Device gone — preserve metadata so UI shows "Loaded" rather than "Load Mic"
						track.SourceType = snap.SourceType;
						track.SourceName = snap.SourceName;
						track.MicDeviceId = snap.MicDeviceId;
					}
					break;
			}

			// These assignments come after the reopen on purpose: SetFileSource resets trims to
			// the full file, and this puts back the saved duration, trims and offset.
			track.Volume = snap.Volume;
			track.IsMuted = snap.IsMuted;
			track.Pan = snap.Pan;
			track.DurationSeconds = snap.DurationSeconds;
			track.TrimInSeconds = snap.TrimInSeconds;
			track.TrimOutSeconds = snap.TrimOutSeconds;
			track.TimelineOffsetSeconds = snap.TimelineOffsetSeconds;
		}

		/// <summary>
		/// Equal values add no undo step; otherwise the step names the property so that undo and
		/// redo can set it by name on the track.
		/// </summary>
		public void RecordTrackPropertyChange(AudioTrack track, string propertyName, object oldValue, object newValue)
		{
			if (Equals(oldValue, newValue)) return;
			Project.UndoRedo.Add(new UndoRedoAction(propertyName, track, oldValue, newValue, $"Change {propertyName} on {track.Name}"));
		}

		// --- Take Playback (drives mixer from TakeRecorder) ---

		private void SubscribeToTakeRecorder()
		{
			// If no TakeRecorder exists when Activate runs, no subscription is made and take
			// playback never starts for this mixer.
			var tr = Project.Instance?.GetComponent<TakeRecorder>();
			if (tr is not null)
				tr.PropertyChanged += OnTakeRecorderPropertyChanged;
		}

		private void UnsubscribeFromTakeRecorder()
		{
			var tr = Project.Instance?.GetComponent<TakeRecorder>();
			if (tr is not null)
				tr.PropertyChanged -= OnTakeRecorderPropertyChanged;
		}

		/// <summary>
		/// Only CurrentState and LoadedTake changes matter; every other property change is ignored
		/// before the dispatcher is touched.
		/// </summary>
		private void OnTakeRecorderPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(TakeRecorder.CurrentState) &&
				e.PropertyName != nameof(TakeRecorder.LoadedTake))
				return;

			var takeRecorder = sender as TakeRecorder;
			if (takeRecorder is null) return;

			// The state is captured on the raising thread, so the switch below acts on the state
			// at the time of the event, not the state when the UI thread runs.
			var capturedState = takeRecorder.CurrentState;
			var capturedPropertyName = e.PropertyName;

			// Invoke is synchronous, so the raising thread waits for the UI thread; without an
			// Application, nothing happens.
			System.Windows.Application.Current?.Dispatcher.Invoke(() =>
			{
				// Handle LoadedTake change independently — it fires before CurrentState changes,
				// and the state is still Ready at that point, so we'd miss it otherwise.
				if (capturedPropertyName == nameof(TakeRecorder.LoadedTake))
				{
					if (_isTakePlayback)
						ExitTakePlayback();
					return;
				}

				// Playback enters or resumes, Paused pauses, Seeking seeks, and Ready or Recording
				// leaves take mode; any other state is ignored.
				switch (capturedState)
				{
					case TakeRecorder.State.Playback:
						if (_isTakePlayback)
							ResumeTakePlayback();
						else
							EnterTakePlayback(takeRecorder);
						break;

					case TakeRecorder.State.Paused:
						if (_isTakePlayback)
							PauseTakePlayback();
						break;

					case TakeRecorder.State.Seeking:
						if (_isTakePlayback)
							SeekTakePlayback();
						break;

					case TakeRecorder.State.Ready:
					case TakeRecorder.State.Recording:
						if (_isTakePlayback)
							ExitTakePlayback();
						break;
				}
			});
		}

		private void EnterTakePlayback(TakeRecorder takeRecorder)
		{
			if (takeRecorder.LoadedTake is not TakeRecorder.Take take) return;

			// Clean up any residual playback tracks from a prior incomplete exit
			// (e.g. state changed to Ready/Recording before exit animation finished).
			if (_playbackTracks.Count > 0)
			{
				Logger.Log(MessageType.Warning, $"SoundMixer: EnterTakePlayback found lingering playback tracks — cleaning up");
				CleanupTakePlaybackResources();
			}

			// Regular playback is stopped before the flag is set, because StopPlayback returns
			// early once _isTakePlayback is true.
			StopPlayback();
			_isTakePlayback = true;
			OnPropertyChanged(nameof(IsTakePlaybackActive));

			// Stop mic outputs and hide all existing tracks during playback
			foreach (var track in Tracks)
			{
				// Only the mic outputs stop; their captures keep running, so ExitTakePlayback can
				// simply call Play again.
				if (track.SourceType == AudioSourceType.Microphone && track.MicOutput is not null)
				{
					try { track.MicOutput.Stop(); } catch { }
				}
				track.IsVisibleInMixer = false;
			}

			// Create audio tracks for recorders that have audio
			var audioRecorders = Project.Instance?.GetComponents<Recorder>().Where(r => r.HasAudioData(take)) ?? [];

			// One temporary track is made for each recorder that has audio in this take; a missing
			// Project yields an empty set.
			foreach (var recorder in audioRecorders)
			{
				string actorName = recorder.Owner.GetComponent<Actor>()?.Name ?? "Unknown";
				var track = new AudioTrack
				{
					Name = $"Take: {actorName}",
					SourceType = AudioSourceType.TakePlayback,
					SourceName = $"{take.Slate}/{take.Name}",
					DurationSeconds = take.Duration / 1000.0,
					TrimOutSeconds = take.Duration / 1000.0
				};

				var provider = new RecordedAudioProvider(recorder, takeRecorder, take);
				var capturedRecorder = recorder;
				// Raw samples from this track go to every other IDataSink on the recorder's owner,
				// excluding the recorder itself, stamped with the recorder's current playback
				// time.
				track.RawAudioDataArrived += chunk =>
				{
					foreach (var sink in capturedRecorder.Owner.GetComponents<IDataSink>())
						if (sink != capturedRecorder) sink?.OnAudio(chunk.Samples, TimeSpan.FromMilliseconds(takeRecorder.CurrentPlaybackTime.TotalMilliseconds));
					
				};

				_playbackTracks.Add(track);
				_playbackProviders[track] = provider;
				Tracks.Add(track);
				track.VolumeChanged += OnTrackVolumeChanged;
				track.MuteChanged += OnTrackMuteChanged;
			}

			// With no audio recorders for this take, the mode is left again at once: the original
			// tracks are shown and the mic outputs play again.
			if (_playbackTracks.Count == 0)
			{
				ExitTakePlayback();
				return;
			}

			// Set timeline duration to match take length
			TimelineDurationSeconds = take.Duration / 1000.0;

			// Start master output playback
			StartTakePlaybackOutput();

			Logger.Log(MessageType.Info, $"SoundMixer: Entered take playback — {_playbackTracks.Count} audio track(s)");
		}

		/// <summary>
		/// The flag is cleared first so that the regular Stop and Seek paths work again as soon as
		/// this returns.
		/// </summary>
		private void ExitTakePlayback()
		{
			_isTakePlayback = false;
			OnPropertyChanged(nameof(IsTakePlaybackActive));
			CleanupTakePlaybackResources();

			// Every remaining track is shown again and mic outputs resume; the timeline goes back
			// to its file-based length with the playhead at 0.
			foreach (var track in Tracks)
			{
				track.IsVisibleInMixer = true;
				if (track.SourceType == AudioSourceType.Microphone && track.MicOutput is not null)
				{
					try { track.MicOutput.Play(); } catch { }
				}
			}

			RecalcTimelineDuration();
			PlayheadSeconds = 0;

			Logger.Log(MessageType.Info, $"SoundMixer: Exited take playback");
		}

		/// <summary>Stops master output and removes playback tracks without changing IsTakePlaybackActive
		/// or setting IsVisibleInMixer. Used by ExitTakePlayback (which handles those itself)
		/// and by EnterTakePlayback (to clean up residual tracks from a prior incomplete exit).</summary>
		private void CleanupTakePlaybackResources()
		{
			lock (_playbackLock)
			{
				_timelineTimer.Stop();
				if (_masterOutput is not null)
				{
					try { _masterOutput.Stop(); } catch { }
					_masterOutput.Dispose();
					_masterOutput = null;
				}
				_masterVolumeProvider = null;
				_mixer = null;
				IsPlaying = false;
			}

			// Handlers are detached before each track leaves Tracks, so later volume changes do
			// not reach the mixer.
			foreach (var track in _playbackTracks)
			{
				track.VolumeChanged -= OnTrackVolumeChanged;
				track.MuteChanged -= OnTrackMuteChanged;
				track.FileVolumeProvider = null;
				track.ActiveTap = null;
				Tracks.Remove(track);
			}
			_playbackTracks.Clear();
			_playbackProviders.Clear();
		}

		/// <summary>
		/// Pausing a take disposes the output instead of pausing it; resuming builds a new chain
		/// from the providers.
		/// </summary>
		private void PauseTakePlayback()
		{
			lock (_playbackLock)
			{
				_timelineTimer.Stop();

				if (_masterOutput is not null)
				{
					try { _masterOutput.Stop(); } catch { }
					_masterOutput.Dispose();
					_masterOutput = null;
				}
				_masterVolumeProvider = null;
				_mixer = null;
				IsPlaying = false;
			}

			// Meters are zeroed outright, so they drop at once instead of decaying.
			foreach (var track in _playbackTracks)
			{
				track.FileVolumeProvider = null;
				track.ActiveTap = null;
				track.LevelLeft = 0;
				track.LevelRight = 0;
			}

			Logger.Log(MessageType.Info, "SoundMixer: Take playback paused");
		}

		private void ResumeTakePlayback()
		{
			// Seek is called on every provider before the chain is rebuilt.
			foreach (var (track, provider) in _playbackProviders)
			{
				
				provider.Seek();
			}

			StartTakePlaybackOutput();

			Logger.Log(MessageType.Info, "SoundMixer: Take playback resumed");
		}

		private void SeekTakePlayback()
		{
			// Seek all providers to the new position
			var tr = Project.Instance?.GetComponent<TakeRecorder>();
			// Copies the recorder's time: 12500 ms puts the playhead at 12.5 s. The output itself
			// is not rebuilt here.
			if (tr is not null)
				PlayheadSeconds = tr.CurrentPlaybackTime.TotalMilliseconds / 1000.0;

			// The providers are repositioned while the current output keeps reading from them.
			foreach (var (track, provider) in _playbackProviders)
			{
				provider.Seek();
			}
		}

		private void StartTakePlaybackOutput()
		{
			lock (_playbackLock)
			{
				try
				{
					// Stop existing output if any
					if (_masterOutput is not null)
					{
						try { _masterOutput.Stop(); } catch { }
						_masterOutput.Dispose();
						_masterOutput = null;
					}
					_masterVolumeProvider = null;
					_mixer = null;

					// Built like the regular mixer at 48 kHz stereo with ReadFully, but fed from
					// the take providers instead of file readers.
					_mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)) { ReadFully = true };

					foreach (var track in _playbackTracks)
					{
						// Muted take tracks are left out of the mix, so unmuting takes effect at
						// the next rebuild.
						if (track.IsMuted) continue;

						if (!_playbackProviders.TryGetValue(track, out var provider))
							continue;

						ISampleProvider source = provider;

						// Normalize format
						if (source.WaveFormat.SampleRate != 48000)
							source = new WdlResamplingSampleProvider(source, 48000);
						if (source.WaveFormat.Channels == 1)
							source = new MonoToStereoSampleProvider(source);

						var volProvider = new VolumeSampleProvider(source) { Volume = track.Volume };
						track.FileVolumeProvider = volProvider;

						// Tee through tap for VU metering; the sample callback discards audio
						var tap = new TappedSampleProvider(volProvider, _ => { }, () => track.Pan, track.RaiseRawAudioDataArrived);
						// The sample callback discards its data, so only the meters and the
						// raw-data listeners receive audio from this tap.
						track.ActiveTap = tap;

						_mixer.AddMixerInput(tap);
					}

					_masterVolumeProvider = new VolumeSampleProvider(_mixer) { Volume = MasterVolume };
					_masterOutput = new WaveOutEvent { DesiredLatency = 150 };
					_masterOutput.Init(_masterVolumeProvider);
					_masterOutput.Play();

					IsPlaying = true;
					_timelineTimer.Start();
				}
				catch (Exception ex)
				{
					Logger.Log(MessageType.Error, $"SoundMixer: Take playback output failed — {ex.Message}");
					// ExitTakePlayback runs inside this lock and takes it again through
					// CleanupTakePlaybackResources, which works because the lock is re-entrant.
					ExitTakePlayback();
				}
			}
		}
	}
}
