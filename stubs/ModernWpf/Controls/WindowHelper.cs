// Stand-in for ModernWpfUI's WindowHelper (the package is not served here): UseModernWindowStyle
// gives the window the theme's background and foreground brushes.
using System.Windows;
using System.Windows.Controls;

namespace ModernWpf.Controls
{
    public static class WindowHelper
    {
        public static readonly DependencyProperty UseModernWindowStyleProperty =
            DependencyProperty.RegisterAttached("UseModernWindowStyle", typeof(bool), typeof(WindowHelper),
                new PropertyMetadata(false, OnUseModernWindowStyleChanged));

        public static bool GetUseModernWindowStyle(Window window) => (bool)window.GetValue(UseModernWindowStyleProperty);

        public static void SetUseModernWindowStyle(Window window, bool value) => window.SetValue(UseModernWindowStyleProperty, value);

        private static void OnUseModernWindowStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Window window && (bool)e.NewValue)
            {
                window.SetResourceReference(Control.BackgroundProperty, "SystemControlBackgroundAltHighBrush");
                window.SetResourceReference(Control.ForegroundProperty, "SystemControlForegroundBaseHighBrush");
            }
        }
    }
}
