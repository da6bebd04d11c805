using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DCProxyFinder.Model;

namespace DCProxyFinder
{
       /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window
    {
        string message = string.Empty;
        double timeOut = 3;
        public ErrorWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// ErrorWindow constructor with message - error
        /// </summary>
        /// <param name="lbl_Message"></param>
        public ErrorWindow(String lbl_Message, Double timeout = 3.00)
        {
            InitializeComponent();
            message = lbl_Message;
            // The timeout value sets the timer interval in Window_Loaded.
            timeOut = timeout;
        }

        /// <summary>
        /// Window loaded - error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DispatcherTimer timer = new DispatcherTimer();
            // The notice closes itself after timeOut seconds, which ends MainWindow's ShowDialog
            // call for it.
            timer.Interval = TimeSpan.FromSeconds(timeOut);
            timer.Tick += TimerTick;
            timer.Start();

            //Position and size the Window
            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var screenHeight = SystemParameters.PrimaryScreenHeight;
            var windowWidth = this.Width;
            this.Left = (screenWidth / 2) - (windowWidth / 2);
            // This works out to 60 pixels from the top whatever the screen height. Left centres
            // the 520-wide window, for example at 700 on a 1920-wide screen.
            this.Top = screenHeight - (screenHeight - 60);

            //set message
            lbl_Alert.Content = message;
            this.WindowStyle = WindowStyle.None;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.ShowInTaskbar = false;
        }

        /// <summary>
        /// Notification closing after timeOut seconds - error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerTick(object sender, EventArgs e)
        {
            var timer = (DispatcherTimer)sender;
            // The timer is stopped and its handler detached before Close, so no later tick reaches
            // a closed window.
            timer.Stop();
            timer.Tick -= TimerTick;
            this.Close();
        }

        /// <summary>
        /// close button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
