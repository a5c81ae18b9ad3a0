/*
 * Enforces a single running instance. At startup a named system mutex is requested, and if another
 * process already holds that name a message is shown and this process exits at once. Any exception
 * during the check is only logged.
 */
using System;
using System.Windows;

namespace Minetia
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a field so the owned mutex stays referenced for the whole lifetime of the
        /// application.
        /// </summary>
        System.Threading.Mutex mutex;

        public App()
        {
            Startup += new StartupEventHandler(App_Startup);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                bool ret;
                // The named mutex is requested as initially owned. ret is false when another
                // process already holds the name "Minetia".
                mutex = new System.Threading.Mutex(true, "Minetia", out ret);
                if (!ret)
                {
                    MessageBox.Show("已打开过");
                    Environment.Exit(0);
                }
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }
    }
}
