/*
 * Draws a single-colour version of an image. The bitmap is used as an opacity mask over a
 * rectangle filled white in the dark theme or when ForceWhite is set, and dark grey otherwise.
 * UpdateVisual does all the drawing and runs on load, on a ModernWpf theme change, after the
 * template is applied, and when Source or ForceWhite changes. It returns without drawing until
 * Source is non-empty and both template parts PART_Image and PART_MaskedRect were found. The theme
 * subscription is added on Loaded and removed on Unloaded, so unloaded instances stop getting
 * theme callbacks from the shared ThemeManager.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ModernWpf;

namespace QuestCastingTool.Controls
{
    /// <summary>
    /// 一个根据当前主题自动变色的图片控件
    /// 在暗色主题下，图片会显示为白色 (#FFFFFF)
    /// 在亮色主题下，图片会显示为深灰色 (#404040)
    /// </summary>
    public class ThemedImage : Control
    {
        /// <summary>
        /// Source is a path string, not an ImageSource; any change rebuilds the bitmap through
        /// OnSourceChanged.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(string), typeof(ThemedImage),
                new PropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty ForceWhiteProperty =
            DependencyProperty.Register(nameof(ForceWhite), typeof(bool), typeof(ThemedImage),
                new PropertyMetadata(false, OnForceWhiteChanged));

        private Image _image;
        private Rectangle _maskedRect;

        static ThemedImage()
        {
            // The control takes its template from a style keyed by its own type; without that
            // template both parts stay null and nothing is drawn.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ThemedImage),
                new FrameworkPropertyMetadata(typeof(ThemedImage)));
        }

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public bool ForceWhite
        {
            get => (bool)GetValue(ForceWhiteProperty);
            set => SetValue(ForceWhiteProperty, value);
        }

        public ThemedImage()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 监听主题变化
            ModernWpf.ThemeManager.Current.ActualApplicationThemeChanged += OnThemeChanged;
            UpdateVisual();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ModernWpf.ThemeManager.Current.ActualApplicationThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(ModernWpf.ThemeManager sender, object args)
        {
            UpdateVisual();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The "as" casts give null if a part is missing or of another type, which UpdateVisual
            // treats as "not ready".
            _image = GetTemplateChild("PART_Image") as Image;
            _maskedRect = GetTemplateChild("PART_MaskedRect") as Rectangle;
            // The first draw is queued at Loaded dispatcher priority rather than run inline inside
            // template application.
            Dispatcher.BeginInvoke(new Action(() => UpdateVisual()), DispatcherPriority.Loaded);
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ThemedImage control)
            {
                control.UpdateVisual();
            }
        }

        private static void OnForceWhiteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ThemedImage control)
            {
                control.UpdateVisual();
            }
        }

        private void UpdateVisual()
        {
            // An empty Source leaves whatever was drawn before unchanged.
            if (string.IsNullOrEmpty(Source))
                return;

            var image = _image;
            var maskedRect = _maskedRect;

            if (image == null || maskedRect == null)
                return;

            try
            {
                // 处理路径
                string imagePath = Source;
                if (Source.StartsWith("/"))
                {
                    imagePath = "pack://application:,,," + Source;
                }

                // 加载位图
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(imagePath, UriKind.RelativeOrAbsolute);
                // OnLoad decodes the whole image during EndInit, so the source stream is not kept.
                // Freeze then makes the bitmap read-only so it can be shared by the brush.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                bool isDarkTheme = ModernWpf.ThemeManager.Current.ActualApplicationTheme == ApplicationTheme.Dark;

                // Both branches collapse the plain Image and show the masked rectangle; only the
                // Fill differs, so the picture's own colours are never shown.
                if (ForceWhite || isDarkTheme)
                {
                    // 暗色主题或强制白色：显示为白色 #FFFFFF
                    image.Visibility = Visibility.Collapsed;
                    maskedRect.Visibility = Visibility.Visible;
                    
                    var mask = new ImageBrush(bitmap)
                    {
                        Stretch = Stretch.Uniform
                    };
                    
                    maskedRect.OpacityMask = mask;
                    maskedRect.Fill = System.Windows.Media.Brushes.White;
                }
                else
                {
                    // 亮色主题：显示为深灰色 #404040
                    image.Visibility = Visibility.Collapsed;
                    maskedRect.Visibility = Visibility.Visible;

                    var mask = new ImageBrush(bitmap)
                    {
                        Stretch = Stretch.Uniform
                    };
                    
                    maskedRect.OpacityMask = mask;
                    // RGB 64,64,64 is the #404040 grey.
                    maskedRect.Fill = new SolidColorBrush(Color.FromRgb(64, 64, 64)); // #404040
                }
            }
            catch (Exception)
            {
                // 静默处理图片加载错误
                if (image != null) image.Visibility = Visibility.Collapsed;
                // Any failure, such as a malformed URI or an unreadable file, hides both parts so
                // nothing is drawn.
                if (maskedRect != null) maskedRect.Visibility = Visibility.Collapsed;
            }
        }
    }
}
