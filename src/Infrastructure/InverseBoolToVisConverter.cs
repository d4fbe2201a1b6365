/*
 * Binding converter that hides an element when the bound value is boolean true and shows it for
 * false, null or anything else; it converts one way only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace HuggingFaceDownloader.Infrastructure;

public class InverseBoolToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
