/*
 * Maps a color name string to a SolidColorBrush for WPF bindings from a fixed palette, with green
 * as the fallback; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace QuestCastingTool.Converters
{
    public class ColorNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string colorName)
            {
                // Matching ignores case through ToLower, so "Blue" and "BLUE" give the same brush;
                // an unknown name such as "teal" gets green, the same as a non-string value below.
                Color color = colorName.ToLower() switch
                {
                    "blue" => Color.FromRgb(33, 150, 243),     // #2196F3
                    "green" => Color.FromRgb(76, 175, 80),     // #4CAF50
                    "orange" => Color.FromRgb(255, 152, 0),    // #FF9800
                    "yellow" => Color.FromRgb(255, 193, 7),    // #FFC107
                    "red" => Color.FromRgb(244, 67, 54),       // #F44336
                    "purple" => Color.FromRgb(156, 39, 176),   // #9C27B0
                    "pink" => Color.FromRgb(233, 30, 99),      // #E91E63
                    _ => Color.FromRgb(76, 175, 80)            // 默认绿色
                };
                
                // A new brush is built on every call rather than shared.
                return new SolidColorBrush(color);
            }
            
            return new SolidColorBrush(Color.FromRgb(76, 175, 80)); // 默认绿色
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
