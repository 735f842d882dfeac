/*
 * Models one mixer track whose audio comes from a microphone, a file or take playback, and exposes
 * observable settings (name, volume, mute, pan, trims, timeline offset) that also re-notify the
 * computed properties built on them. Opt-in JSON serialization saves only the marked settings and
 * source identifiers, so engine objects and live meter levels are never written. The engine
 * objects live in internal properties assigned elsewhere, and StopMic and Dispose release them.
 * Volume and mute changes raise internal events so the engine can follow them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Newtonsoft.Json;

namespace CalvaVo.Components;

[JsonObject(MemberSerialization.OptIn)]
public class AudioTrack : ViewModelBase, IDisposable
{
    /// <summary>
    /// A single shared instance whose SourceType is the enum's default value, so any change to its
    /// properties is seen by every holder of the reference.
    /// </summary>
    public static readonly AudioTrack None = new() { Name = "None" };

    private string _Name = "Track";
    [JsonProperty]
    public string Name
    {
        get => _Name;
        // DisplayLabel is notified too because it is built from Name.
        set { if (_Name != value) { _Name = value; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(DisplayLabel)); } }
    }

    private AudioSourceType _SourceType;
    [JsonProperty]
    public AudioSourceType SourceType
    {
        get => _SourceType;
        set
        {
            if (_SourceType != value)
            {
                // Every property computed from SourceType is re-notified here so that bound views
                // refresh together.
                _SourceType = value;
                OnPropertyChanged(nameof(SourceType));
                OnPropertyChanged(nameof(SourceName));
                OnPropertyChanged(nameof(HasSource));
                OnPropertyChanged(nameof(IsMicSource));
                OnPropertyChanged(nameof(IsFileSource));
                OnPropertyChanged(nameof(IsTakePlayback));
                OnPropertyChanged(nameof(IsUserEditable));
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }
    }

    private string _SourceName;
    [JsonProperty]
    public string SourceName
    {
        get => _SourceName;
        set
        {
            if (_SourceName != value)
            {
                _SourceName = value;
                OnPropertyChanged(nameof(SourceName));
                OnPropertyChanged(nameof(HasSource));
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }
    }

    /// <summary>
    /// Example: Name "Vox" with SourceName "Mic 1" gives "Vox (Mic 1)", and a null SourceName gives
    /// just "Vox".
    /// </summary>
    public string DisplayLabel => SourceName != null ? $"{Name} ({SourceName})" : Name;
    public bool HasSource => SourceType != AudioSourceType.None;
    public bool IsMicSource => SourceType == AudioSourceType.Microphone;
    public bool IsFileSource => SourceType == AudioSourceType.File;
    public bool IsTakePlayback => SourceType == AudioSourceType.TakePlayback;
    public bool IsUserEditable => SourceType != AudioSourceType.TakePlayback;

    private bool _IsVisibleInMixer = true;
    public bool IsVisibleInMixer { get => _IsVisibleInMixer; set { if (_IsVisibleInMixer != value) { _IsVisibleInMixer = value; OnPropertyChanged(nameof(IsVisibleInMixer)); } } }

    private bool _IsMuted;
    [JsonProperty]
    public bool IsMuted
    {
        get => _IsMuted;
        set { if (_IsMuted != value) { _IsMuted = value; OnPropertyChanged(nameof(IsMuted)); MuteChanged?.Invoke(this, EventArgs.Empty); } }
    }

    private float _Volume = 1f;
    [JsonProperty]
    public float Volume
    {
        get => _Volume;
        set
        {
            // The value is clamped before it is compared, so setting 1.5 stores 1. A change
            // smaller than 0.001 is dropped and raises no VolumeChanged.
            float v = Math.Clamp(value, 0f, 1f);
            if (Math.Abs(_Volume - v) > 0.001f)
            {
                _Volume = v;
                OnPropertyChanged(nameof(Volume));
                VolumeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    internal event EventHandler VolumeChanged;
    internal event EventHandler MuteChanged;

    private double _DurationSeconds;
    [JsonProperty]
    public double DurationSeconds
    {
        get => _DurationSeconds;
        set { if (Math.Abs(_DurationSeconds - value) > 0.001) { _DurationSeconds = value; OnPropertyChanged(nameof(DurationSeconds)); OnPropertyChanged(nameof(DurationDisplay)); } }
    }

    /// <summary>
    /// Example: 83.5 seconds shows "01:23.50". Zero, negative or NaN values show "--:--" because
    /// !(x &gt; 0) is true for NaN. The hours are not shown, so 3700 seconds displays as
    /// "01:40.00".
    /// </summary>
    public string DurationDisplay => !(DurationSeconds > 0) ? "--:--" : TimeSpan.FromSeconds(DurationSeconds).ToString(@"mm\:ss\.ff");

    // Both trims are saved and loaded through their fields, so loading restores the in-point
    // without clamping it to an out-point that is not read yet.
    [JsonProperty(nameof(TrimInSeconds))]
    private double _TrimInSeconds;
    public double TrimInSeconds
    {
        get => _TrimInSeconds;
        // The in-point is held between 0 and the current out-point. For example, with an out-point
        // of 10, setting 12 stores 10 and setting -3 stores 0. To widen both trims, set the
        // out-point first.
        set { double v = Math.Max(0, Math.Min(value, TrimOutSeconds)); if (Math.Abs(_TrimInSeconds - v) > 0.001) { _TrimInSeconds = v; OnPropertyChanged(nameof(TrimInSeconds)); } }
    }

    [JsonProperty(nameof(TrimOutSeconds))]
    private double _TrimOutSeconds;
    public double TrimOutSeconds
    {
        get => _TrimOutSeconds;
        // The out-point is limited to the range from the in-point to DurationSeconds. While the
        // duration is still 0, any value collapses to the in-point.
        set { double v = Math.Max(TrimInSeconds, Math.Min(value, DurationSeconds)); if (Math.Abs(_TrimOutSeconds - v) > 0.001) { _TrimOutSeconds = v; OnPropertyChanged(nameof(TrimOutSeconds)); } }
    }

    private double _TimelineOffsetSeconds;
    [JsonProperty]
    public double TimelineOffsetSeconds
    {
        get => _TimelineOffsetSeconds;
        // The change test uses the raw value and the clamp comes after it. If the offset is 0 and
        // you set -5, it stores 0 and still raises a notification.
        set { if (Math.Abs(_TimelineOffsetSeconds - value) > 0.001) { _TimelineOffsetSeconds = Math.Max(0, value); OnPropertyChanged(nameof(TimelineOffsetSeconds)); } }
    }

    /// <summary>
    /// These are live engine handles with no JsonProperty, so they are never serialized.
    /// </summary>
    internal AudioFileReader FileReader { get; set; }
    internal WasapiCapture WasapiCap { get; set; }
    internal BufferedWaveProvider MicBuffer { get; set; }
    internal WasapiOut MicOutput { get; set; }
    internal VolumeSampleProvider MicVolumeProvider { get; set; }
    internal VolumeSampleProvider MicMasterVolumeProvider { get; set; }
    internal VolumeSampleProvider FileVolumeProvider { get; set; }

    /// <summary>
    /// These properties are internal but are still saved, because JsonProperty opts them in.
    /// </summary>
    [JsonProperty] internal string FilePath { get; set; }
    [JsonProperty] internal string MicDeviceId { get; set; }

    internal TappedSampleProvider ActiveTap { get; set; }

    public event Action<float[]> AudioDataArrived;
    public event Action<RawAudioChunk> RawAudioDataArrived;

    /// <summary>
    /// Only the declaring class can invoke an event, so these helpers let other code raise them.
    /// </summary>
    internal void RaiseAudioDataArrived(float[] data) => AudioDataArrived?.Invoke(data);
    internal void RaiseRawAudioDataArrived(RawAudioChunk chunk) => RawAudioDataArrived?.Invoke(chunk);

    private float _LevelLeft;
    /// <summary>
    /// Meter levels are not serialized, and an update under 0.001 raises no notification.
    /// </summary>
    public float LevelLeft { get => _LevelLeft; set { if (Math.Abs(_LevelLeft - value) > 0.001f) { _LevelLeft = value; OnPropertyChanged(nameof(LevelLeft)); } } }

    private float _LevelRight;
    public float LevelRight { get => _LevelRight; set { if (Math.Abs(_LevelRight - value) > 0.001f) { _LevelRight = value; OnPropertyChanged(nameof(LevelRight)); } } }

    private float _Pan;
    [JsonProperty]
    public float Pan
    {
        get => _Pan;
        set { float v = Math.Clamp(value, -1f, 1f); if (Math.Abs(_Pan - v) > 0.001f) { _Pan = v; OnPropertyChanged(nameof(Pan)); } }
    }

    /// <summary>
    /// Dispose can be called again safely, since the file reader reference is nulled after
    /// disposal.
    /// </summary>
    public void Dispose()
    {
        StopMic();
        FileReader?.Dispose();
        FileReader = null;
    }

    internal void StopMic()
    {
        // The handles are copied to locals and the properties are cleared first. Other code
        // therefore sees the track as stopped at once, and unsubscribing ends the calls that feed
        // MicBuffer.
        var output = MicOutput;
        var capture = WasapiCap;
        MicOutput = null;
        MicVolumeProvider = null;
        MicMasterVolumeProvider = null;
        ActiveTap = null;
        if (capture != null)
            capture.DataAvailable -= OnMicDataAvailable;
        WasapiCap = null;
        MicBuffer = null;

        if (output != null || capture != null)
        {
            // Stopping and disposing run on a thread-pool task, so this method returns before the
            // devices stop. Exceptions from Stop are swallowed so that Dispose still runs. The
            // output is stopped before the capture.
            Task.Run(() =>
            {
                if (output != null)
                {
                    try { output.Stop(); } catch { }
                    output.Dispose();
                }
                if (capture != null)
                {
                    try { capture.StopRecording(); } catch { }
                    capture.Dispose();
                }
            });
        }
    }

    /// <summary>
    /// The recorded bytes are copied into the buffer. A callback that arrives after StopMic has
    /// nulled MicBuffer is dropped.
    /// </summary>
    internal void OnMicDataAvailable(object sender, WaveInEventArgs e) => MicBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
}
