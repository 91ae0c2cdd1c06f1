// Stand-in for ModernWpfUI's ProgressRing (the package is not served here): an arc in the accent
// colour that spins while IsActive is true and is hidden otherwise.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ModernWpf.Controls
{
    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing),
                new PropertyMetadata(false, (d, e) => ((ProgressRing)d).UpdateState()));

        private readonly RotateTransform _rotation = new RotateTransform();
        private readonly Ellipse _arc = new Ellipse { StrokeThickness = 3 };

        public ProgressRing()
        {
            _arc.SetResourceReference(Shape.StrokeProperty, "SystemControlHighlightAccentBrush");
            _arc.RenderTransform = _rotation;
            _arc.RenderTransformOrigin = new Point(0.5, 0.5);
            AddVisualChild(_arc);
            UpdateState();
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _arc;

        protected override Size MeasureOverride(Size constraint)
        {
            _arc.Measure(constraint);
            return new Size(0, 0);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _arc.StrokeDashArray = new DoubleCollection { Math.Max(1, arrangeBounds.Width) / 3 / _arc.StrokeThickness, 1000 };
            _arc.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private void UpdateState()
        {
            _arc.Visibility = IsActive ? Visibility.Visible : Visibility.Hidden;
            var spin = IsActive
                ? new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever }
                : null;
            _rotation.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
    }
}
