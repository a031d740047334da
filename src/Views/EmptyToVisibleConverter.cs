/*
 * Two one-way WPF binding converters turn string emptiness into visibility, and each one is the
 * mirror of the other. The test is IsNullOrWhiteSpace on value as string, so whitespace-only text
 * counts as empty, and a non-string value becomes null and is also treated as empty. Empty gives
 * Visible in the first converter and Collapsed in the second.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TopoSuite.Views
{
    // ── Converter: String vazia → Visible ────────────────────────────────────
    /// <summary>
    /// Retorna Visibility.Visible quando a string é null ou vazia.
    /// </summary>
    public class EmptyToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
                  => string.IsNullOrWhiteSpace(value as string)
                     ? Visibility.Visible
                     : Visibility.Collapsed;

        /// <summary>
        /// Always throws NotSupportedException, so a binding that writes back through this
        /// converter fails.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
                  => throw new NotSupportedException();
    }

    /// <summary>
    /// Retorna Visibility.Collapsed quando a string é null ou vazia (inverso do acima).
    /// </summary>
    public class NotEmptyToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
                  => string.IsNullOrWhiteSpace(value as string)
                     ? Visibility.Collapsed
                     : Visibility.Visible;

        /// <summary>
        /// Throws just like the other converter, so only one-way bindings can use it.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
                  => throw new NotSupportedException();
    }
}
