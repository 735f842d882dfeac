/*
 * Chooses a Material Design icon for an audio source type. File, microphone and take playback each
 * get their own icon, and any other enum value, null or non-enum input falls back to the clef
 * icon. Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;

namespace CalvaVo.Views;

public class SourceTypeToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Components.AudioSourceType st)
        {
            return st switch
            {
                Components.AudioSourceType.File => PackIconKind.FileMusic,
                Components.AudioSourceType.Microphone => PackIconKind.Microphone,
                Components.AudioSourceType.TakePlayback => PackIconKind.PlayCircle,
                _ => PackIconKind.MusicClef
            };
        }
        return PackIconKind.MusicClef;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
