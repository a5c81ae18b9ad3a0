/*
 * A short-lived message window. On load it shows the text and waits Time seconds (2 unless the
 * second constructor sets it) using one timer. A second timer then lowers Opacity step by step and
 * closes the window once it is faint. The first timer is stopped on its first tick, so the fade
 * starts only once.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Minetia
{
    /// <summary>
    /// WindowTip.xaml 的交互逻辑
    /// </summary>
    public partial class WindowTip : Window
    {
        private DispatcherTimer _timer;
        private DispatcherTimer _fadeOutTimer;
        /// <summary>
        /// Seconds before fading begins, used as-is for the first timer's interval.
        /// </summary>
        private int Time = 2;
        private string Msg;

        public WindowTip(string msg)
        {
            InitializeComponent();
            try
            {
                Msg = msg;
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        public WindowTip(string msg, int time)
        {
            InitializeComponent();
            try
            {
                Msg = msg;
                Time = time;
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                labelTip.Content = Msg;

                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromSeconds(Time);
                _timer.Tick += TimerTick;
                _timer.Start();
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        private void TimerTick(object sender, EventArgs e)
        {
            try
            {
                // Started only after the display delay has passed, so the delay and the fade run
                // one after the other.
                _fadeOutTimer = new DispatcherTimer();
                _fadeOutTimer.Interval = TimeSpan.FromMilliseconds(1);
                _fadeOutTimer.Tick += FadeOut;
                _fadeOutTimer.Start();
                // Stopping the delay timer keeps a later tick from creating a second fade timer.
                _timer.Stop();
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        private void FadeOut(object sender, EventArgs e)
        {
            try
            {
                // Each tick removes 0.05 opacity. Starting from 1.0, about 15 ticks bring it below
                // 0.3, and at that point the window closes instead of fading out completely.
                Opacity -= .05;
                if (Opacity < .3)
                {
                    _fadeOutTimer.Stop();
                    Close();
                }
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
                // On any error the window is closed anyway, so a failed fade does not leave the
                // tip on screen.
                Close();
            }
        }
    }
}
