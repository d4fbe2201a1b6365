/*
 * A one-way WPF binding converter: long byte counts go through Formatters.FormatSize, other values
 * use ToString, and null becomes an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using HuggingFaceDownloader.Infrastructure;

namespace HuggingFaceDownloader
{
    /// <summary>FileSize -> human readable.</summary>
    public class FileSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is long bytes)
                return Formatters.FormatSize(bytes);
            return value?.ToString() ?? "";
        }
        /// <summary>
        /// Throws, so bindings using this converter cannot write back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
