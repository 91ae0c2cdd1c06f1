/*
 * Plays one video URL in a MediaElement with its own controls. The constructor starts loading
 * through LoadVideo. MediaOpened swaps the loading panel for the controls, sizes the progress
 * slider in seconds and starts a 100 ms timer that copies the position to the slider and time
 * text. A bad URL or MediaFailed shows the error panel instead. The play icon's text serves as the
 * play state, _isUserDragging keeps the timer off the slider while the user seeks, and fullscreen
 * saves and restores the window's state and style.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ModernWpf;

namespace QuestCastingTool.Windows
{
    /// <summary>
    /// VideoPlayerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class VideoPlayerWindow : Window
    {
        private readonly string _videoUrl;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// True from mouse down to mouse up on the progress slider; while set, Timer_Tick leaves
        /// the slider alone and the time text follows the thumb.
        /// </summary>
        private bool _isUserDragging;
        private bool _isFullscreen;
        /// <summary>
        /// Window state and style from before fullscreen, put back when fullscreen ends.
        /// </summary>
        private WindowState _previousWindowState;
        private WindowStyle _previousWindowStyle;
        private DispatcherTimer? _controlPanelTimer;

        public VideoPlayerWindow(string videoUrl, string title = "视频播放器")
        {
            InitializeComponent();
            
            _videoUrl = videoUrl;
            Title = title;
            
            // 初始化进度条更新定时器
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // Ticks every 100 ms, so the slider and time text refresh ten times a second. The
            // timer starts in MediaOpened and on play, and is stopped on end, failure and close.
            _timer.Tick += Timer_Tick;
            
            // 设置初始音量
            VideoPlayer.Volume = VolumeSlider.Value / 100;
            
            // 开始加载视频
            LoadVideo();
        }

        private void LoadVideo()
        {
            try
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ErrorPanel.Visibility = Visibility.Collapsed;
                ControlPanel.Visibility = Visibility.Collapsed;
                
                // A malformed URL string throws here and goes to the error panel; a well-formed
                // one that cannot be played raises MediaFailed later.
                VideoPlayer.Source = new Uri(_videoUrl);
                VideoPlayer.Play();
            }
            catch (Exception ex)
            {
                ShowError($"无法加载视频: {ex.Message}");
            }
        }

        private void VideoPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ControlPanel.Visibility = Visibility.Visible;
            
            if (VideoPlayer.NaturalDuration.HasTimeSpan)
            {
                // Maximum is in seconds to match Position.TotalSeconds in Timer_Tick; if the
                // duration is unknown it keeps its previous value.
                ProgressSlider.Maximum = VideoPlayer.NaturalDuration.TimeSpan.TotalSeconds;
            }
            
            _timer.Start();
            VideoPlayer.Play();
            // The icon shows pause because the video is now playing; PlayPauseButton_Click reads
            // this text as the current state.
            PlayPauseIcon.Text = "⏸";
        }

        private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            PlayPauseIcon.Text = "▶";
            // Rewinding to zero means the next play press takes the ▶ branch and plays from the
            // start.
            VideoPlayer.Position = TimeSpan.Zero;
        }

        private void VideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            _timer.Stop();
            ShowError($"视频播放失败: {e.ErrorException?.Message ?? "未知错误"}");
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (!_isUserDragging && VideoPlayer.NaturalDuration.HasTimeSpan)
            {
                // Example: at 1 minute 30 seconds of playback the slider value becomes 90.
                ProgressSlider.Value = VideoPlayer.Position.TotalSeconds;
                UpdateTimeText();
            }
        }

        private void UpdateTimeText()
        {
            // While the thumb is dragged, the time follows the slider, not the player.
            var currentTime = _isUserDragging ? TimeSpan.FromSeconds(ProgressSlider.Value) : VideoPlayer.Position;
            var totalTime = VideoPlayer.NaturalDuration.HasTimeSpan 
                ? VideoPlayer.NaturalDuration.TimeSpan 
                : TimeSpan.Zero;
            
            TimeText.Text = $"{FormatTime(currentTime)} / {FormatTime(totalTime)}";
        }

        private string FormatTime(TimeSpan time)
        {
            // Example: 3725 seconds gives 01:02:05 and 125 seconds gives 02:05; hh is the hours
            // component, so it wraps after 23.
            if (time.TotalHours >= 1)
            {
                return time.ToString(@"hh\:mm\:ss");
            }
            return time.ToString(@"mm\:ss");
        }

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (VideoPlayer.Source == null) return;
            
            // A position exactly at the duration is rewound to zero before playing again.
            if (VideoPlayer.NaturalDuration.HasTimeSpan && VideoPlayer.Position == VideoPlayer.NaturalDuration.TimeSpan)
            {
                VideoPlayer.Position = TimeSpan.Zero;
                VideoPlayer.Play();
                _timer.Start();
                PlayPauseIcon.Text = "⏸";
            }
            else if (PlayPauseIcon.Text == "▶")
            {
                // The end of the video stops the timer, so a replay starts it again.
                VideoPlayer.Play();
                _timer.Start();
                PlayPauseIcon.Text = "⏸";
            }
            else
            {
                // The timer keeps ticking while paused, but the position no longer moves, so the
                // slider stays put.
                VideoPlayer.Pause();
                PlayPauseIcon.Text = "▶";
            }
        }

        private void ProgressSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _isUserDragging = true;
        }

        private void ProgressSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _isUserDragging = false;
            // Seeks only on release, so dragging updates the slider and time text without seeking
            // on every move.
            VideoPlayer.Position = TimeSpan.FromSeconds(ProgressSlider.Value);
        }

        private void ProgressSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUserDragging)
            {
                // Only user drags update the text here, because timer-driven changes already call
                // UpdateTimeText in Timer_Tick.
                UpdateTimeText();
            }
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent is still building the window, before
            // VideoPlayer is set.
            if (VideoPlayer != null)
            {
                // The slider runs 0 to 100 and MediaElement volume runs 0 to 1, so a slider value
                // of 35 gives 0.35.
                VideoPlayer.Volume = VolumeSlider.Value / 100;
                UpdateVolumeIcon();
            }
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            if (VideoPlayer.Volume > 0)
            {
                VideoPlayer.Volume = 0;
                // Setting the slider also raises VolumeSlider_ValueChanged, which sets the volume
                // again and updates the icon. Unmuting always restores 50, not the earlier level.
                VolumeSlider.Value = 0;
            }
            else
            {
                VideoPlayer.Volume = 0.5;
                VolumeSlider.Value = 50;
            }
            UpdateVolumeIcon();
        }

        private void UpdateVolumeIcon()
        {
            // Example: volume 0.35 gets the lower-volume icon, and 0.5 or more gets the full icon.
            if (VideoPlayer.Volume == 0)
            {
                VolumeIcon.Text = "🔇";
            }
            else if (VideoPlayer.Volume < 0.5)
            {
                VolumeIcon.Text = "🔉";
            }
            else
            {
                VolumeIcon.Text = "🔊";
            }
        }

        private void FullscreenButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleFullscreen();
        }

        private void ToggleFullscreen()
        {
            if (_isFullscreen)
            {
                // 退出全屏（自动隐藏的控制栏重新显示）
                _controlPanelTimer?.Stop();
                ControlPanel.Opacity = 1;
                WindowState = _previousWindowState;
                WindowStyle = _previousWindowStyle;
                _isFullscreen = false;
            }
            else
            {
                // 进入全屏
                _previousWindowState = WindowState;
                _previousWindowStyle = WindowStyle;
                // The style is removed before maximizing so the maximized window shows no title
                // bar or border.
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                _isFullscreen = true;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Space:
                    // Reuses the button handler; the KeyEventArgs is passed as its
                    // RoutedEventArgs.
                    PlayPauseButton_Click(sender, e);
                    break;
                case Key.F11:
                case Key.F:
                    ToggleFullscreen();
                    break;
                case Key.Escape:
                    if (_isFullscreen)
                    {
                        ToggleFullscreen();
                    }
                    else
                    {
                        Close();
                    }
                    break;
                case Key.Left:
                    // 快退5秒
                    VideoPlayer.Position = VideoPlayer.Position.Subtract(TimeSpan.FromSeconds(5));
                    break;
                case Key.Right:
                    // 快进5秒
                    VideoPlayer.Position = VideoPlayer.Position.Add(TimeSpan.FromSeconds(5));
                    break;
                // Up and Down step by 10, clamped to 0 to 100; from 95, Up gives 100. The slider
                // change then sets the player volume through VolumeSlider_ValueChanged.
                case Key.Up:
                    // 增加音量
                    VolumeSlider.Value = Math.Min(100, VolumeSlider.Value + 10);
                    break;
                case Key.Down:
                    // 减少音量
                    VolumeSlider.Value = Math.Max(0, VolumeSlider.Value - 10);
                    break;
            }
        }

        private void ControlPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            _controlPanelTimer?.Stop();
            ControlPanel.Opacity = 1;
        }

        private void ControlPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            // Auto-hide runs only in fullscreen. Each leave replaces the previous timer and
            // entering the panel stops it, so the panel hides 3 seconds after the last leave. It
            // is made transparent rather than collapsed, so it still sees the mouse enter and
            // shows again.
            if (_isFullscreen)
            {
                _controlPanelTimer?.Stop();
                _controlPanelTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                _controlPanelTimer.Tick += (s, args) =>
                {
                    ControlPanel.Opacity = 0;
                    _controlPanelTimer?.Stop();
                };
                _controlPanelTimer.Start();
            }
        }

        private void ShowError(string message)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ControlPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorText.Text = message;
        }

        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount == 1)
                {
                    // DragMove throws if the left button is no longer down, and the catch below
                    // ignores that.
                    DragMove();
                }
                else if (e.ClickCount == 2)
                {
                    ToggleFullscreen();
                }
            }
            catch (Exception)
            {
                // 忽略拖拽异常
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping both timers keeps their ticks from touching the closed window; Stop and
            // Close end playback and release the media.
            _timer?.Stop();
            _controlPanelTimer?.Stop();
            VideoPlayer?.Stop();
            VideoPlayer?.Close();
            base.OnClosed(e);
        }
    }
}
