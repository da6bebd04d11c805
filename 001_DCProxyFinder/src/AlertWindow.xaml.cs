using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DCProxyFinder.Model;


namespace DCProxyFinder
{
    /// <summary>
    /// Interaction logic for AlertWindow.xaml
    /// </summary>
    public partial class AlertWindow : Window
    {
        string message = string.Empty;
        public AlertWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// constructor wit message - alert
        /// </summary>
        /// <param name="lbl_Message"></param>
        public AlertWindow(string lbl_Message)
        {
            InitializeComponent();
            // The text is held here and copied into the label in Window_Loaded, once the window
            // has loaded.
            message = lbl_Message;
        }

        /// <summary>
        /// On Window load - alert
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The timer closes this notice after 5 seconds. MainWindow shows it with ShowDialog,
            // so the connectivity check waits until this timer or the X button closes it.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(5);
            timer.Tick += TimerTick;
            timer.Start();

            //Position and size the Window
            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var screenHeight = SystemParameters.PrimaryScreenHeight;
            var windowWidth = this.Width;
            this.Left = (screenWidth / 2) - (windowWidth / 2);
            // This works out to 60 pixels from the top on any screen height. Left centres the
            // 520-wide window; on a 1920-wide screen it comes to 700.
            this.Top = screenHeight - (screenHeight - 60);

            //set message
            lbl_Alert.Content = message;
            this.WindowStyle = WindowStyle.None;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.ShowInTaskbar = false;

        }

        /// <summary>
        /// closing the alert notification after 5 seconds
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerTick(object sender, EventArgs e)
        {
            var timer = (DispatcherTimer)sender;
            // The timer is stopped and its handler removed before Close, so it cannot tick again
            // on a closed window.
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
