/*
 * Supplies two WPF binding converters. One negates a bool in both directions. The other turns the
 * current wizard step and a per-element parameter into one of a fixed set of shared brushes, so
 * each step's circle, border, number and label look finished, current or still ahead.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ShutterVaultHub.Models;

namespace ShutterVaultHub.Converters
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
                return !b;
            // A null or non-bool value yields false instead of passing through, and ConvertBack
            // does the same.
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
                return !b;
            return false;
        }
    }

    public class WizardStepConverter : IValueConverter
    {
        // The wizard step colours, created and frozen once rather than on every Convert call.
        private static readonly Brush Done     = new SolidColorBrush(Color.FromRgb(125, 239, 196));
        private static readonly Brush DoneSoft = new SolidColorBrush(Color.FromArgb(43, 125, 239, 196));
        private static readonly Brush Active   = new SolidColorBrush(Color.FromRgb(91, 141, 255));
        private static readonly Brush OnActive = new SolidColorBrush(Color.FromRgb(6, 13, 26));
        private static readonly Brush Paper    = new SolidColorBrush(Color.FromRgb(239, 246, 253));
        private static readonly Brush Soft     = new SolidColorBrush(Color.FromRgb(159, 179, 204));
        private static readonly Brush Ghost    = new SolidColorBrush(Color.FromRgb(110, 130, 155));
        private static readonly Brush Hairline = new SolidColorBrush(Color.FromArgb(42, 239, 246, 253));
        private static readonly Brush Clear    = Brushes.Transparent;

        /// <summary>
        /// Brushes.Transparent is already frozen, so only the eight brushes created here need
        /// freezing; a frozen brush can be shared by every element that uses this converter.
        /// </summary>
        static WizardStepConverter()
        {
            Done.Freeze(); DoneSoft.Freeze(); Active.Freeze(); OnActive.Freeze();
            Paper.Freeze(); Soft.Freeze(); Ghost.Freeze(); Hairline.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is "<step>:<role>": the step this bullet/label/number
            // belongs to, and what of it. The value is the current step.
            if (value is not int current || parameter is not string p) return Clear;
            var parts = p.Split(':');
            // A parameter without exactly one colon, or with a non-numeric step, gives the
            // transparent brush.
            if (parts.Length != 2 || !int.TryParse(parts[0], out int step)) return Clear;

            // 2 = finished, 1 = current, 0 = still ahead.
            int state = current > step ? 2 : current == step ? 1 : 0;

            // An unrecognised role also falls back to transparent.
            return parts[1] switch
            {
                "circle" => state == 1 ? Active : (state == 2 ? DoneSoft : Clear),
                "border" => state == 1 ? Active : (state == 2 ? Done : Hairline),
                "number" => state == 1 ? OnActive : (state == 2 ? Done : Ghost),
                "label"  => state == 1 ? Paper : (state == 2 ? Soft : Ghost),
                _ => Clear
            };
        }

        /// <summary>
        /// Throws, so any binding using this converter has to be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
