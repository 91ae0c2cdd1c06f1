// Stand-in for ModernWpfUI's ThemeResources dictionary (the package is not served here): the theme
// brushes the program looks up, in a light and a dark set, switched with ThemeManager's theme, and
// the few styles that give plain windows, the pages in a Frame and their RadioButtons and CheckBoxes
// the theme's text brush.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;

namespace ModernWpf
{
    public class ThemeResources : ResourceDictionary
    {
        private static readonly Color DefaultAccent = Color.FromRgb(0x00, 0x78, 0xD7);

        private const string TextBrushKey = "SystemControlForegroundBaseHighBrush";
        private static readonly System.Type[] ToggleTypes = { typeof(RadioButton), typeof(CheckBox) };

        public ThemeResources()
        {
            Apply();
            ThemeManager.Current.Changed += Apply;

            // WPF's built-in styles give these the system's colours; a plain Window and its RadioButtons and CheckBoxes take the theme's
            var windowStyle = WithText(new Style(typeof(Window)));
            windowStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundAltHighBrush")));
            foreach (var type in ToggleTypes)
                windowStyle.Resources[type] = WithText(new Style(type));
            this[typeof(Window)] = windowStyle;

            // A Frame passes no inherited value to its pages, so each page it shows is given the text brush
            var frameStyle = new Style(typeof(Frame));
            frameStyle.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnFrameLoaded)));
            this[typeof(Frame)] = frameStyle;
        }

        private static Style WithText(Style style)
        {
            style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(TextBrushKey)));
            return style;
        }

        private static void OnFrameLoaded(object sender, RoutedEventArgs e)
        {
            var frame = (Frame)sender;
            frame.Navigated -= OnNavigated;
            frame.Navigated += OnNavigated;
            UseThemeText(frame.Content as Page);
        }

        private static void OnNavigated(object sender, NavigationEventArgs e) => UseThemeText(e.Content as Page);

        private static void UseThemeText(Page page)
        {
            if (page == null || page.ReadLocalValue(Page.ForegroundProperty) != DependencyProperty.UnsetValue)
                return;
            page.SetResourceReference(Page.ForegroundProperty, TextBrushKey);
            // The page's own RadioButton or CheckBox style, if any, stays the base of the one given here
            foreach (var type in ToggleTypes)
            {
                var own = page.Resources[type] as Style;
                if (own == null || !own.Setters.OfType<Setter>().Any(s => s.Property == Control.ForegroundProperty))
                    page.Resources[type] = WithText(new Style(type, own));
            }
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
