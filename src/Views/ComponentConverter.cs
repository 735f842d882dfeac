/*
 * Binding converter that turns a SceneEntity into its component of the Type given as the converter
 * parameter; non-entity values give null, and converting back throws NotSupportedException.
 */
using CalvaVo.Components;
using System;
using System.Windows.Data;

namespace CalvaVo.Views
{
    public class ComponentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is SceneEntity entity)
            {
                return entity.GetComponent((Type)parameter);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
