/*
 * A dialog that shows a message and title supplied by the caller, with an upgrade button that
 * hands the work to MinetiaApp. The constructors only store the text, and it reaches the controls
 * when the window loads. Because the fields are public, a caller can still change them between
 * construction and showing the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Minetia
{
    /// <summary>
    /// WindowPermission.xaml 的交互逻辑
    /// </summary>
    public partial class WindowPermission : Window
    {
        public string _str = string.Empty;
        /// <summary>
        /// Title used when the one-argument constructor is chosen.
        /// </summary>
        public string _title = "会员权限";

        public WindowPermission(string str)
        {
            InitializeComponent();
            try
            {
                _str = str;
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        /// <summary>
        /// Same as the single-argument form, but also replaces the default title.
        /// </summary>
        public WindowPermission(string str, string title)
        {
            InitializeComponent();
            try
            {
                _str = str;
                _title = title;
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        /// <summary>
        /// Runs after InitializeComponent has created textBlockTip, so the control exists when it
        /// is filled here.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copying here rather than in the constructor means the latest values of _str and
                // _title are the ones displayed.
                textBlockTip.Text = _str;
                Title = _title;
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        /// <summary>
        /// The upgrade itself is left to MinetiaApp. Any exception from it is logged and the window
        /// stays open.
        /// </summary>
        private void ButtonUpgrade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new MinetiaApp().Upgrade();
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }
    }
}
