// Stand-in for ModernWpfUI's ThemeResources dictionary (the package is not served here): the theme
// brushes the program looks up, in a light and a dark set, switched with ThemeManager's theme.
using System.Windows;
using System.Windows.Media;

namespace ModernWpf
{
    public class ThemeResources : ResourceDictionary
    {
        private static readonly Color DefaultAccent = Color.FromRgb(0x00, 0x78, 0xD7);

        public ThemeResources()
        {
            Apply();
            ThemeManager.Current.Changed += Apply;
        }

        private void Apply()
        {
            bool dark = ThemeManager.Current.ActualApplicationTheme == ApplicationTheme.Dark;
            byte baseValue = dark ? (byte)0xFF : (byte)0x00;
            Set("SystemControlBackgroundAltHighBrush", dark ? Color.FromRgb(0x1F, 0x1F, 0x1F) : Colors.White);
            Set("SystemControlBackgroundChromeMediumLowBrush", dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Color.FromRgb(0xF2, 0xF2, 0xF2));
            Set("SystemControlBackgroundListLowBrush", Color.FromArgb(0x19, baseValue, baseValue, baseValue));
            Set("SystemControlHighlightListLowBrush", Color.FromArgb(0x19, baseValue, baseValue, baseValue));
            Set("SystemControlForegroundBaseHighBrush", Color.FromRgb(baseValue, baseValue, baseValue));
            Set("SystemControlForegroundBaseMediumBrush", Color.FromArgb(0x99, baseValue, baseValue, baseValue));
            Set("SystemControlForegroundBaseMediumLowBrush", Color.FromArgb(0x66, baseValue, baseValue, baseValue));
            Set("SystemControlHighlightAccentBrush", ThemeManager.Current.AccentColor ?? DefaultAccent);
        }

        private void Set(string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            this[key] = brush;
        }
    }
}
