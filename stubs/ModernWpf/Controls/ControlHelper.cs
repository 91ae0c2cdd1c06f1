// Stand-in for ModernWpfUI's ControlHelper (the package is not served here): PlaceholderText is drawn
// over a TextBox while it is empty.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    public static class ControlHelper
    {
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.RegisterAttached("PlaceholderText", typeof(string), typeof(ControlHelper),
                new PropertyMetadata(null, OnPlaceholderTextChanged));

        public static string GetPlaceholderText(Control control) => (string)control.GetValue(PlaceholderTextProperty);

        public static void SetPlaceholderText(Control control, string value) => control.SetValue(PlaceholderTextProperty, value);

        private static void OnPlaceholderTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox textBox)
                return;
            textBox.Loaded -= AddAdorner;
            textBox.Loaded += AddAdorner;
            if (textBox.IsLoaded)
                AddAdorner(textBox, null);
        }

        private static void AddAdorner(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            var layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer == null)
                return;
            foreach (var existing in layer.GetAdorners(textBox) ?? new Adorner[0])
            {
                if (existing is PlaceholderAdorner)
                    return;
            }
            var adorner = new PlaceholderAdorner(textBox);
            layer.Add(adorner);
            textBox.TextChanged += (s, args) => adorner.InvalidateVisual();
        }

        private class PlaceholderAdorner : Adorner
        {
            private readonly TextBox _textBox;

            public PlaceholderAdorner(TextBox textBox) : base(textBox)
            {
                _textBox = textBox;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var text = GetPlaceholderText(_textBox);
                if (!string.IsNullOrEmpty(_textBox.Text) || string.IsNullOrEmpty(text))
                    return;
                var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, _textBox.FlowDirection,
                    new Typeface(_textBox.FontFamily, _textBox.FontStyle, _textBox.FontWeight, _textBox.FontStretch),
                    _textBox.FontSize, _textBox.Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                formatted.MaxTextWidth = System.Math.Max(1, _textBox.ActualWidth - _textBox.Padding.Left - _textBox.Padding.Right - 6);
                formatted.MaxLineCount = 1;
                formatted.Trimming = TextTrimming.CharacterEllipsis;
                drawingContext.PushOpacity(0.6);
                drawingContext.DrawText(formatted, new Point(_textBox.Padding.Left + _textBox.BorderThickness.Left + 3,
                    (_textBox.ActualHeight - formatted.Height) / 2));
                drawingContext.Pop();
            }
        }
    }
}
