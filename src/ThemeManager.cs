/*
 * Keeps one shared instance that drives ModernWpf's global theme. SetTheme and ToggleTheme switch
 * between light and dark, and can hide the switch behind a short opacity dip on the main window.
 * SetSeedColor looks up a palette key and applies that color as ModernWpf's accent color. The
 * class stores the requested theme and color key itself, while GetCurrentTheme and the contrast
 * and overlay helpers read the theme back from ModernWpf. CreateGradientBrush is a separate helper
 * that builds a two-stop linear brush.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ModernWpf;

namespace QuestCastingTool
{
    /// <summary>
    /// 主题管理器 - 使用 ModernWpf 原生主题系统
    /// </summary>
    public class ThemeManager
    {
        private static ThemeManager? _instance;
        /// <summary>
        /// Created on first access; the private constructor makes this property the only way to get
        /// an instance.
        /// </summary>
        public static ThemeManager Instance => _instance ??= new ThemeManager();

        /// <summary>
        /// 15个 Material 种子颜色调色板
        /// </summary>
        public static readonly (string Key, string Name, Color Value)[] SeedColorPalette =
        {
            ("deep_purple", "深紫色", Color.FromRgb(0x67, 0x3A, 0xB7)),    // #673AB7 深紫色
            ("indigo", "靛蓝色", Color.FromRgb(0x3F, 0x51, 0xB5)),         // #3F51B5 靛蓝色
            ("blue", "蓝色", Color.FromRgb(0x21, 0x96, 0xF3)),             // #2196F3 蓝色
            ("cyan", "青色", Color.FromRgb(0x00, 0xBC, 0xD4)),             // #00BCD4 青色
            ("teal", "蓝绿色", Color.FromRgb(0x00, 0x96, 0x88)),           // #009688 蓝绿色
            ("green", "绿色", Color.FromRgb(0x4C, 0xAF, 0x50)),            // #4CAF50 绿色
            ("lime", "青柠色", Color.FromRgb(0xCD, 0xDC, 0x39)),           // #CDDC39 青柠色
            ("amber", "琥珀色", Color.FromRgb(0xFF, 0xC1, 0x07)),          // #FFC107 琥珀色
            ("orange", "橙色", Color.FromRgb(0xFF, 0x98, 0x00)),           // #FF9800 橙色
            ("deep_orange", "深橙色", Color.FromRgb(0xFF, 0x57, 0x22)),    // #FF5722 深橙色
            ("red", "红色", Color.FromRgb(0xF4, 0x43, 0x36)),              // #F44336 红色
            ("pink", "粉色", Color.FromRgb(0xE9, 0x1E, 0x63)),             // #E91E63 粉色
            ("purple", "紫色", Color.FromRgb(0x9C, 0x27, 0xB0)),           // #9C27B0 紫色
            ("brown", "棕色", Color.FromRgb(0x79, 0x55, 0x48)),            // #795548 棕色
            ("blue_grey", "蓝灰色", Color.FromRgb(0x60, 0x7D, 0x8B))       // #607D8B 蓝灰色
        };

        /// <summary>
        /// Starts at the first palette entry, and SetSeedColor overwrites it even when the new key
        /// has no palette match.
        /// </summary>
        private string _currentSeedColorKey = "deep_purple";
        /// <summary>
        /// Holds the last theme requested through SetTheme, starting as Dark; ToggleTheme flips
        /// this value rather than the one ModernWpf reports.
        /// </summary>
        private ApplicationTheme _currentTheme = ApplicationTheme.Dark;

        private ThemeManager() { }

        /// <summary>
        /// 切换主题（亮色/暗色）- 使用动画过渡
        /// </summary>
        /// <param name="theme">要切换到的主题</param>
        /// <param name="animate">是否启用动画</param>
        public void SetTheme(ApplicationTheme theme, bool animate = true)
        {
            // Stored before any animation starts, so a ToggleTheme call during the 100 ms fade-out
            // already sees the new theme.
            _currentTheme = theme;

            if (animate)
            {
                // 主题切换动画：快速淡出 -> 切换主题 -> 淡入
                var mainWindow = Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    // 第一步：淡出到半透明
                    var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1.0,
                        To = 0.95,
                        Duration = TimeSpan.FromMilliseconds(100)
                    };

                    // The theme is applied only after the fade-out finishes, so the resource swap
                    // happens while the window sits at 0.95 opacity; the 200 ms ease-out then
                    // brings it back to full opacity.
                    fadeOutAnimation.Completed += (s, e) =>
                    {
                        // 第二步：切换主题
                        ModernWpf.ThemeManager.Current.ApplicationTheme = theme;

                        // 第三步：淡入回到完全不透明
                        var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                        {
                            From = 0.95,
                            To = 1.0,
                            Duration = TimeSpan.FromMilliseconds(200),
                            EasingFunction = new System.Windows.Media.Animation.CubicEase
                            {
                                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                            }
                        };

                        // Starting a new animation on Opacity replaces the finished fade-out, and
                        // with the default hold-end fill the window stays at 1.0 afterwards.
                        mainWindow.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
                    };

                    // SetTheme returns right after this call, and the actual theme change happens
                    // later in the Completed handler.
                    mainWindow.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
                }
                else
                {
                    // 还没有主窗口（如启动时）：没有可播放动画的对象，直接切换主题
                    ModernWpf.ThemeManager.Current.ApplicationTheme = theme;
                }
            }
            else
            {
                ModernWpf.ThemeManager.Current.ApplicationTheme = theme;
            }
        }

        /// <summary>
        /// 切换亮色/暗色主题
        /// </summary>
        public void ToggleTheme(bool animate = true)
        {
            var newTheme = _currentTheme == ApplicationTheme.Dark
                ? ApplicationTheme.Light
                : ApplicationTheme.Dark;

            SetTheme(newTheme, animate);
        }

        /// <summary>
        /// 获取当前主题
        /// </summary>
        public ApplicationTheme GetCurrentTheme()
        {
            // When ModernWpf's ApplicationTheme is null, it is read as Dark, which matches the
            // initial value of _currentTheme.
            return ModernWpf.ThemeManager.Current.ApplicationTheme ?? ApplicationTheme.Dark;
        }

        /// <summary>
        /// 设置种子颜色
        /// </summary>
        public void SetSeedColor(string colorKey)
        {
            _currentSeedColorKey = colorKey;
            // For a key that is not in the palette, this returns null and the accent color stays
            // unchanged, but the key is still stored above.
            var color = GetColorFromKey(colorKey);
            if (color.HasValue)
            {
                ModernWpf.ThemeManager.Current.AccentColor = color;
            }
        }

        /// <summary>
        /// 根据颜色键获取颜色值
        /// </summary>
        public Color? GetColorFromKey(string key)
        {
            // Linear scan with exact, case-sensitive comparison, where the first match wins; for
            // example "blue" returns #2196F3, while "Blue" finds no entry and returns null.
            foreach (var color in SeedColorPalette)
            {
                if (color.Key == key)
                    return color.Value;
            }
            return null;
        }

        /// <summary>
        /// 获取颜色显示名
        /// </summary>
        public string GetColorName(string key)
        {
            foreach (var color in SeedColorPalette)
            {
                if (color.Key == key)
                    return color.Name;
            }
            // With no match, the key itself is returned as the display label.
            return key;
        }

        /// <summary>
        /// 当前种子颜色键
        /// </summary>
        public string CurrentSeedColorKey => _currentSeedColorKey;

        /// <summary>
        /// 创建渐变背景画刷
        /// </summary>
        public LinearGradientBrush CreateGradientBrush(Color startColor, Color endColor, double angle = 45)
        {
            // Points are relative to the painted element's bounds, so (0,0) to (1,1) runs from
            // top-left to bottom-right. This diagonal stays in place for 45 and for any angle
            // other than 0, 90, 180 or 270, each matched within 0.01; for example, 30 and 135 both
            // get the diagonal.
            var brush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1)
            };

            // 根据角度调整渐变方向
            if (Math.Abs(angle - 0) < 0.01)
                brush.EndPoint = new System.Windows.Point(1, 0);
            else if (Math.Abs(angle - 90) < 0.01)
                brush.EndPoint = new System.Windows.Point(0, 1);
            else if (Math.Abs(angle - 180) < 0.01)
            {
                // 从右到左：起点在右边，终点在左边
                brush.StartPoint = new System.Windows.Point(1, 0);
                brush.EndPoint = new System.Windows.Point(0, 0);
            }
            else if (Math.Abs(angle - 270) < 0.01)
            {
                // 从下到上：起点在底边，终点在顶边
                brush.StartPoint = new System.Windows.Point(0, 1);
                brush.EndPoint = new System.Windows.Point(0, 0);
            }

            // Offset 0 places startColor at StartPoint and offset 1 places endColor at EndPoint;
            // for example, with angle 180 startColor is on the right edge.
            brush.GradientStops.Add(new GradientStop(startColor, 0));
            brush.GradientStops.Add(new GradientStop(endColor, 1));

            return brush;
        }

        /// <summary>
        /// 获取当前主题的对比色
        /// </summary>
        public Color GetContrastColor()
        {
            // White is returned for a dark theme and black for a light theme.
            return GetCurrentTheme() == ApplicationTheme.Dark
                ? Colors.White
                : Colors.Black;
        }

        /// <summary>
        /// 获取半透明叠加色
        /// </summary>
        public Color GetOverlayColor(double opacity = 0.5)
        {
            var baseColor = GetCurrentTheme() == ApplicationTheme.Dark
                ? Colors.Black
                : Colors.White;
            // Alpha is opacity scaled to a byte and truncated, so 0.5 gives 127. The base color is
            // black on dark and white on light, which darkens or lightens along with the current
            // background.
            return Color.FromArgb((byte)(opacity * 255), baseColor.R, baseColor.G, baseColor.B);
        }
    }
}
