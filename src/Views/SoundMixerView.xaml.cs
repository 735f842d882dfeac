/*
 * Code-behind for the sound mixer panel, bound to the current project's SoundMixer. Scrubbing the
 * timeline pauses playback during the drag, then seeks, and resumes only if it had been playing.
 * Per-track buttons find their AudioTrack through the sender's DataContext and forward it to the
 * mixer's commands. Volume, pan and mute changes are reported to the mixer with old and new values
 * once per gesture. The microphone menu is rebuilt from the mixer's device list each time it
 * opens.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CalvaVo.Components;
using CalvaVo.Properties;
using CalvaVo.Utilities;

namespace CalvaVo.Views;

/// <summary>
/// Interaction logic for SoundMixerView.xaml
/// </summary>
public partial class SoundMixerView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set by Reset; every handler checks it for null before use.
    /// </summary>
    SoundMixer _mixer;
    bool _isDraggingTimeline;
    /// <summary>
    /// Captured at drag start so DragCompleted knows whether to restart playback.
    /// </summary>
    bool _wasPlayingBeforeDrag;
    /// <summary>
    /// Before-drag values are held in one field per property for all tracks; each drag start
    /// overwrites the previous value.
    /// </summary>
    float _volumeBeforeDrag;
    float _panBeforeDrag;

    public SoundMixerView()
    {
        InitializeComponent();
        Tag = Properties.Resources.sound_mixer;
        // The view follows project swaps by rebinding to the new project's mixer while it is
        // shown; a closed view leaves the static event, so it is not kept alive by it.
        Reset();
        // Rebinds on every load, since the project may have changed while the view was not
        // listening. Removing the handler before adding it keeps repeated Loaded events from
        // subscribing twice.
        Loaded += (_, _) => { Reset(); Project.InstanceChanged -= OnInstanceChanged; Project.InstanceChanged += OnInstanceChanged; };
        Unloaded += (_, _) => Project.InstanceChanged -= OnInstanceChanged;
    }

    void OnInstanceChanged(object sender, EventArgs e) => Reset();

    void Reset()
    {
        _mixer = Project.Instance.GetComponent<SoundMixer>();
        DataContext = _mixer;
    }

    void OnDock(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DockTabsManager.Instance.Dock<SoundMixerView>(this);
    }

    void Timeline_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        _isDraggingTimeline = true;
        _wasPlayingBeforeDrag = _mixer?.IsPlaying ?? false;
        if (_mixer != null && _mixer.IsPlaying)
        {
            _mixer.PausePlayback();
        }
    }

    void Timeline_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _isDraggingTimeline = false;
        if (_mixer != null)
        {
            // Turns the normalized playhead into seconds; for example, 0.25 on a 120 s timeline
            // seeks to 30 s.
            double positionSeconds = _mixer.PlayheadNormalized * _mixer.TimelineDurationSeconds;
            _mixer.SeekTo(positionSeconds);
            // Resumes only if the drag paused playback, so a stopped mixer stays stopped after the
            // seek.
            if (_wasPlayingBeforeDrag)
            {
                _mixer.StartPlayback();
            }
        }
    }

    AudioTrack GetTrackFromSender(object sender)
    {
        // Returns null when the sender is not a FrameworkElement or its DataContext is not an
        // AudioTrack, and the click handlers then do nothing.
        return (sender as System.Windows.FrameworkElement)?.DataContext as AudioTrack;
    }

    void MoveTrackUp_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null) _mixer?.MoveTrackUpCommand.Execute(track);
    }

    void MoveTrackDown_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null) _mixer?.MoveTrackDownCommand.Execute(track);
    }

    void LoadFile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null) _mixer?.LoadFileCommand.Execute(track);
    }

    void LoadMic_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opens the element's own context menu on a left click. It aims the menu at the element
        // and passes the row's track as data. Marking the event Handled stops further handling of
        // the click.
        if (sender is System.Windows.FrameworkElement fe && fe.ContextMenu != null)
        {
            fe.ContextMenu.PlacementTarget = fe;
            fe.ContextMenu.DataContext = fe.DataContext;
            fe.ContextMenu.IsOpen = true;
            e.Handled = true;
        }
    }

    void MicContextMenu_Opened(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        // Refreshes the device lists each time the menu opens, then discards the old items before
        // rebuilding them.
        _mixer?.RefreshMicDevices();
        menu.Items.Clear();

        if (_mixer == null || _mixer.MicDevices.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "No microphones found", IsEnabled = false, Foreground = System.Windows.Media.Brushes.Gray });
            return;
        }

        // The track is the DataContext that LoadMic_Click set on the menu.
        var track = menu.DataContext as AudioTrack;
        if (track == null) return;

        for (int i = 0; i < _mixer.MicDevices.Count; i++)
        {
            // Copied for each iteration, because a for-loop variable is shared and every Click
            // lambda would otherwise see its final value.
            int deviceIndex = i;
            // An item is checked when the track already uses a microphone whose id sits at the
            // same index in MicDeviceIds. The bounds check covers an id list shorter than the name
            // list.
            var item = new MenuItem
            {
                Header = _mixer.MicDevices[i],
                IsChecked = track.SourceType == AudioSourceType.Microphone &&
                           i < _mixer.MicDeviceIds.Count &&
                           track.MicDeviceId == _mixer.MicDeviceIds[i]
            };
            // The command receives an object array holding the track, then the device index.
            item.Click += (_, _) => _mixer.LoadMicCommand.Execute(new object[] { track, deviceIndex });
            menu.Items.Add(item);
        }
    }

    void ClearSource_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null) _mixer?.ClearSourceCommand.Execute(track);
    }

    void RemoveTrack_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null) _mixer?.RemoveTrackCommand.Execute(track);
    }

    void Volume_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null) _volumeBeforeDrag = track.Volume;
    }

    void Volume_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        // Sends the whole drag as one change, using the start value and the final value rather
        // than each slider step.
        if (track != null && _mixer != null)
            _mixer.RecordTrackPropertyChange(track, nameof(AudioTrack.Volume), _volumeBeforeDrag, track.Volume);
    }

    void Pan_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null) _panBeforeDrag = track.Pan;
    }

    void Pan_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null && _mixer != null)
            _mixer.RecordTrackPropertyChange(track, nameof(AudioTrack.Pan), _panBeforeDrag, track.Pan);
    }

    void Mute_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var track = GetTrackFromSender(sender);
        if (track != null && _mixer != null)
            _mixer.RecordTrackPropertyChange(track, nameof(AudioTrack.IsMuted), !track.IsMuted, track.IsMuted);
    }
}
