// Stand-in for MaterialDesignThemes' PackIconKind: the icon names CalvaVo uses.
namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Only these names, unlike MaterialDesignThemes' PackIconKind, which has thousands.
    /// </summary>
    public enum PackIconKind
    {
        Account, AccountPlus, Alert, ArrowDown, ArrowUp, AxisArrow,
        Battery, Battery10, Battery50, Battery70, Battery100,
        BatteryCharging10, BatteryCharging50, BatteryCharging70, BatteryCharging100, BatteryUnknown,
        CameraPlus, CartArrowDown, CheckCircle, Close, CloseCircle, Controller, Delete, DeleteForeverOutline,
        DockWindow, Eraser, Export, FileMusic, Folder, FolderOpen, HumanMale, Information, Joystick, LinkOff,
        Loading, Microphone, MoveResize, MusicClef, OpenInNew, Pause, PauseOctagon, PlayArrow, PlayCircle,
        PlaySpeed, Plus, PlusThick, Record, RecordCircleOutline, Refresh, SkipNext, SkipPrevious, Square,
        Stop, StopBackupRestore, StopCircleOutline, Update, VideoFileOutline, VolumeHigh, VolumeMute, Webcam
    }
}
