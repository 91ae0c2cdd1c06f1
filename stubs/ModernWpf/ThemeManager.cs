// Stand-in for ModernWpfUI's ThemeManager (the package is not served here): the application theme,
// the accent colour and the event the program listens to. ThemeResources follows it.
using System;
using System.Windows.Media;

namespace ModernWpf
{
    public enum ApplicationTheme
    {
        Light,
        Dark
    }

    public delegate void TypedEventHandler<TSender, TArgs>(TSender sender, TArgs args);

    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        private ApplicationTheme? _applicationTheme;
        private Color? _accentColor;

        public event TypedEventHandler<ThemeManager, object> ActualApplicationThemeChanged;

        internal event Action Changed;

        public ApplicationTheme? ApplicationTheme
        {
            get => _applicationTheme;
            set
            {
                var oldActual = ActualApplicationTheme;
                _applicationTheme = value;
                Changed?.Invoke();
                if (ActualApplicationTheme != oldActual)
                    ActualApplicationThemeChanged?.Invoke(this, null);
            }
        }

        /// <summary>The theme in force: the one set, else Light.</summary>
        public ApplicationTheme ActualApplicationTheme => _applicationTheme ?? ModernWpf.ApplicationTheme.Light;

        public Color? AccentColor
        {
            get => _accentColor;
            set
            {
                _accentColor = value;
                Changed?.Invoke();
            }
        }
    }
}
