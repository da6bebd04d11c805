using System.Windows;
using DCProxyFinder.Model;

namespace DCProxyFinder
{
	public partial class App : Application
	{
        /// <summary>
        /// Start up event - to get the args
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The first argument is taken as the server address and any further arguments are
            // ignored. Startup is raised before the StartupUri window is created.
            if (e.Args.Length >= 1)
            {
                Global_Data.gv_ServerAddressArgs = e.Args[0];
            }
        }
    }
}
