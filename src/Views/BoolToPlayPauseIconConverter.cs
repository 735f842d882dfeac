/*
 * Maps a bool to a Material Design icon kind: true gives the pause icon, and false, null or a
 * non-bool gives play; converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;

namespace CalvaVo.Views;

public class BoolToPlayPauseIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b && b ? PackIconKind.PauseOctagon : PackIconKind.PlayCircle;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
