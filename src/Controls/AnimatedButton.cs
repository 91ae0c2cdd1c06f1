/*
 * Makes a WPF button animate itself through one transform group of scale, rotate and translate.
 * The group is built in the constructor and attached as the render transform, centred, once the
 * button is loaded. Mouse handlers animate the shared scale and translate transforms toward fixed
 * targets: 1.05 and a 2-unit lift on hover, 1.0 and 0 on leave, 0.95 on press, and a springy 1.05
 * on release. Public methods play a green flash with a scale pulse, and start or stop a spin on
 * the rotate transform. Most animations set no From, so a new one replaces the running one and
 * starts from the current animated value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuestCastingTool.Controls
{
    /// <summary>
    /// 带动画效果的按钮控件
    /// </summary>
    public class AnimatedButton : Button
    {
        /// <summary>
        /// Every handler and public method animates these same instances, so they must be the
        /// objects held in _transformGroup or the animations would not show.
        /// </summary>
        private ScaleTransform _scaleTransform;
        private RotateTransform _rotateTransform;
        private TranslateTransform _translateTransform;
        private TransformGroup _transformGroup;

        public AnimatedButton()
        {
            // The transforms have to exist before any event can fire, since every handler
            // dereferences them without a null check.
            InitializeTransforms();
            // 确保事件处理程序正确绑定
            this.Loaded += AnimatedButton_Loaded;
            this.MouseEnter += AnimatedButton_MouseEnter;
            this.MouseLeave += AnimatedButton_MouseLeave;
            // Preview (tunnelling) events are used because Button marks the bubbling left-button
            // events as handled for its click logic, so these handlers would otherwise not run.
            this.PreviewMouseLeftButtonDown += AnimatedButton_PreviewMouseLeftButtonDown;
            this.PreviewMouseLeftButtonUp += AnimatedButton_PreviewMouseLeftButtonUp;
        }

        private void InitializeTransforms()
        {
            _scaleTransform = new ScaleTransform(1, 1);
            _rotateTransform = new RotateTransform(0);
            _translateTransform = new TranslateTransform(0, 0);
            
            // The children apply in order, so the button is first scaled, then rotated, then
            // moved; the -2 lift is therefore not scaled or rotated.
            _transformGroup = new TransformGroup();
            _transformGroup.Children.Add(_scaleTransform);
            _transformGroup.Children.Add(_rotateTransform);
            _transformGroup.Children.Add(_translateTransform);
        }

        private void AnimatedButton_Loaded(object sender, RoutedEventArgs e)
        {
            // 在控件加载完成后应用变换，确保中心点正确
            RenderTransform = _transformGroup;
            // A relative origin of (0.5, 0.5) makes scale and rotation pivot on the centre. At
            // 1.05, a 100-unit-wide button grows by 2.5 on each side instead of only to the right.
            RenderTransformOrigin = new Point(0.5, 0.5);
        }

        private void AnimatedButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // 放大缩小动画
            var scaleAnimation = new DoubleAnimation
            {
                To = 1.05,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // The same animation drives X and Y, so scaling stays uniform.
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);

            // 轻微上浮动画
            var translateAnimation = new DoubleAnimation
            {
                To = -2,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // Y grows downward in WPF, so -2 moves the button up.
            _translateTransform.BeginAnimation(TranslateTransform.YProperty, translateAnimation);
        }

        private void AnimatedButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // 恢复原始大小
            var scaleAnimation = new DoubleAnimation
            {
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            _scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);

            // 恢复位置
            var translateAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            _translateTransform.BeginAnimation(TranslateTransform.YProperty, translateAnimation);
        }

        private void AnimatedButton_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 按下时的缩小动画
            var scaleAnimation = new DoubleAnimation
            {
                To = 0.95,
                Duration = TimeSpan.FromMilliseconds(100),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            _scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        /// <summary>
        /// Release goes back to the hover size of 1.05, not 1.0, because the pointer is still over
        /// the button; MouseLeave later brings it to 1.0.
        /// </summary>
        private void AnimatedButton_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 释放时的弹性动画
            var scaleAnimation = new DoubleAnimation
            {
                To = 1.05,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new ElasticEase 
                { 
                    EasingMode = EasingMode.EaseOut,
                    Oscillations = 1,
                    Springiness = 3
                }
            };

            // ElasticEase in EaseOut mode with one oscillation overshoots past 1.05 and then
            // settles on it within the 200 ms.
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        /// <summary>
        /// 执行成功状态动画
        /// </summary>
        public void PlaySuccessAnimation()
        {
            var originalBackground = Background;
            var successBrush = new SolidColorBrush(Colors.Green);

            // 由绿色渐变回原来的颜色
            var colorAnimation = new ColorAnimation
            {
                From = successBrush.Color,
                To = ((SolidColorBrush)originalBackground).Color,
                Duration = TimeSpan.FromMilliseconds(800),
                AutoReverse = false
            };

            // With no From, the keyframes run from the current scale (1.05 while hovered) to 1.2
            // at 150 ms, then down to 1.0 at 400 ms. The value then holds at 1.0 until another
            // animation replaces it.
            var scaleAnimation = new DoubleAnimationUsingKeyFrames();
            scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
            scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400))));

            // The button keeps successBrush afterwards; its colour ends equal to the old one, but
            // the old brush object is not put back.
            Background = successBrush;
            
            successBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        /// <summary>
        /// 执行加载动画
        /// </summary>
        public void PlayRotateAnimation(bool continuous = false)
        {
            // From = 0 restarts every call at 0 degrees whatever the current angle. One turn takes
            // 1 s, and it repeats forever when continuous is true.
            var rotateAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromMilliseconds(1000),
                RepeatBehavior = continuous ? RepeatBehavior.Forever : new RepeatBehavior(1)
            };

            _rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);
        }

        /// <summary>
        /// 停止旋转动画
        /// </summary>
        public void StopRotateAnimation()
        {
            // Passing null removes the animation, so Angle returns to its base value; setting it
            // to 0 then makes the rest angle upright.
            _rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
            _rotateTransform.Angle = 0;
        }
    }
}
