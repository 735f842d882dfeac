/*
 * Maps a bool to a Material Design icon kind: true gives the muted speaker, and false, null or a
 * non-bool gives the loud speaker.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;

namespace CalvaVo.Views;

public class BoolToMuteIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b && b ? PackIconKind.VolumeMute : PackIconKind.VolumeHigh;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
