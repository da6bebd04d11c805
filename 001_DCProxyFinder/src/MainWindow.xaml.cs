/*
 * Lets the user choose a proxy in one of three modes (system, auto-detected or typed in by hand),
 * tests it and ends the process with the outcome. Shared state lives in Global_Data: gv_ProxyList
 * holds ProxyDetails under the keys "system", "auto" and "manual", and gv_WindowCount counts
 * failed attempts. Window_Loaded initializes Global_Data, applies a rebranded icon and picks a
 * default mode. r_Radio_Checked fills the fields for the chosen mode. btn_Close_Click validates
 * them, writes the credentials onto the chosen ProxyDetails and shows a timed notice. It then runs
 * ProxyHelper.CheckConnectivity and either saves the proxy and exits with 0 or shows an error,
 * exiting with 1 once the attempts run out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using DCProxyFinder.Model;
using Microsoft.Win32;
using System.Net.Security;
using System.Security.Principal;


namespace DCProxyFinder
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// checking the rebranding status - added for rebranding feature
        /// </summary>
        public void CheckRebrandingStatus()
        {
            // Stays empty when the Settings subkey or its iconPath value is missing, or when
            // reading throws, and an empty path skips icon loading below.
            string strIconPath = string.Empty;
            // OpenSubKey returns null for a missing subkey, which the null check inside handles;
            // the using block disposes the key in every case.
            using (RegistryKey subKey = Global_Data.r_AgentRegistry.OpenSubKey("Settings"))
            {
                try
                {
                    if (subKey != null)
                    {
                        var rebrandingIconPath = subKey.GetValue("iconPath");
                        if (rebrandingIconPath != null)
                        {
                            strIconPath = rebrandingIconPath.ToString();
                            // The flag is set as soon as the registry value exists, before the
                            // icon file itself is checked for on disk.
                            Global_Data.isRebranded = true;
                        }
                    }
                }
                catch (Exception)
                {
                    strIconPath = string.Empty;
                }
            }

            if (!strIconPath.Equals(string.Empty))
            {
                // Plain concatenation with no separator added, so the two parts must supply it
                // themselves: for example, "C:\Agent\" plus "icons\logo.ico" gives
                // "C:\Agent\icons\logo.ico".
                string strNewIconPath = Global_Data.agent_InstalledPath + strIconPath;
                if (System.IO.File.Exists(strNewIconPath))
                {
                    BitmapImage iconImage = new BitmapImage();
                    iconImage.BeginInit();
                    // Decodes the image without applying any colour profile embedded in the file.
                    iconImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    // The Uri constructor needs an absolute path here; a relative combined path
                    // would throw UriFormatException.
                    iconImage.UriSource = new Uri(strNewIconPath);
                    iconImage.EndInit();
                    Icon = iconImage;

                }
            }

        }

        public MainWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// ValidateTextBoxes
        /// </summary>
        /// <returns></returns>
        private bool ValidateTextBoxes()
        {
            // Both markers are hidden first so that markers from an earlier attempt do not linger.
            txt_Alert1.Visibility = Visibility.Hidden;
            txt_Alert2.Visibility = Visibility.Hidden;

            // Every mode is blocked by empty fields, but markers appear only in manual mode. In
            // system or auto mode a click with empty fields therefore returns with nothing shown.
            if (txt_ProxyAddress.Text.Equals(string.Empty) && txt_Port.Text.Equals(string.Empty))
            {
                if (r_Manual.IsChecked == true)
                {
                    txt_Alert1.Visibility = Visibility.Visible;
                    txt_Alert2.Visibility = Visibility.Visible;
                }
                return false;
            }

            if (txt_ProxyAddress.Text.Equals(string.Empty))
            {
                if (r_Manual.IsChecked == true)
                {
                    txt_Alert1.Visibility = Visibility.Visible;
                }
                return false;
            }

            // Only emptiness is checked here; btn_Close_Click parses the port as a number in
            // manual mode.
            if (txt_Port.Text.Equals(string.Empty))
            {
                if (r_Manual.IsChecked == true)
                {
                    txt_Alert2.Visibility = Visibility.Visible;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Window loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Must run before the Global_Data members used below are read: the registry key and
            // install path by CheckRebrandingStatus, and gv_ProxyList by the mode selection.
            Global_Data.Initialize();
            CheckRebrandingStatus();
            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var screenHeight = SystemParameters.PrimaryScreenHeight;
            var windowWidth = this.Width;
            this.Left = (screenWidth / 2) - (windowWidth / 2);
            // screenHeight - (screenHeight - 100) is always 100, so the window's top edge sits 100
            // pixels down (1080 - 980 = 100 on a 1080-pixel screen); it is centred horizontally by
            // the line above.
            this.Top = screenHeight - (screenHeight - 100);
            txt_Port.ToolTip = "Default Ports: \nHTTPS: 443\nHTTP: 80";

            //Selecting default RadioButton
            if (Global_Data.gv_ProxyList.Keys.Contains("system"))
            {
                // Default order of preference: system proxy if present, else the auto-detected
                // one, else manual entry.
                r_System.IsChecked = true;
            }
            else if (Global_Data.gv_ProxyList.Keys.Contains("auto"))
            {
                r_AutoDetected.IsChecked = true;
            }
            else
            {
                r_Manual.IsChecked = true;
            }

            this.WindowStyle = WindowStyle.None;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Close button click - to verify connectivity
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            // Stays null if the chosen mode has no entry in gv_ProxyList, and connectivityResult
            // then stays empty.
            ProxyDetails selectedProxy = null;
            String connectivityResult = string.Empty;

            if (!ValidateTextBoxes())
            {
                return;
            }


            if (r_System.IsChecked == true)
            {
                if (Global_Data.gv_ProxyList.Keys.Contains("system"))
                {
                    Global_Data.gv_ProxyList.TryGetValue("system", out selectedProxy);
                }

                if (selectedProxy != null)
                {
                    // ProxyDetails is a reference type, so these credentials are written onto the
                    // object held in gv_ProxyList. r_Radio_Checked reads them back if the user
                    // switches modes after a failure.
                    selectedProxy.Username = txt_UserName.Text;
                    selectedProxy.Password = txt_password.Password;
                    // The main window is hidden, and ShowDialog blocks until the notice closes
                    // after its 5-second timer or its close button. Only then does the
                    // connectivity check start.
                    this.Hide();
                    AlertWindow alertWindow = new AlertWindow("If any error, the popup will reappear in few seconds.. if not, client connected successfully to the server.");
                    alertWindow.ShowDialog();

                    // The returned text is matched below for "ok" (success) and "407" (credential
                    // failure).
                    connectivityResult = ProxyHelper.CheckConnectivity(selectedProxy);
                }

            }
            else if (r_AutoDetected.IsChecked == true)
            {
                if (Global_Data.gv_ProxyList.Keys.Contains("auto"))
                {
                    Global_Data.gv_ProxyList.TryGetValue("auto", out selectedProxy);
                }

                if (selectedProxy != null)
                {
                    selectedProxy.Username = txt_UserName.Text;
                    selectedProxy.Password = txt_password.Password;
                    this.Hide();
                    AlertWindow alertWindow = new AlertWindow("If any error, the popup will reappear in few seconds.. if not, client connected successfully to the server.");
                    alertWindow.ShowDialog();
                    connectivityResult = ProxyHelper.CheckConnectivity(selectedProxy);

                }
            }
            else if (r_Manual.IsChecked == true)
            {
                int proxyPort = 0;
                // A non-numeric port stops here with an inline error and does not count as an
                // attempt.
                if (!int.TryParse(txt_Port.Text.Trim(), out proxyPort))
                {
                    txt_Error_Block.Text = "Enter a valid Port number!";
                    txt_Error_Block.Visibility = Visibility.Visible;
                    errorGrid.Visibility = Visibility.Visible;
                    return;
                }

                selectedProxy = new ProxyDetails()
                {
                    ProxyAddress = txt_ProxyAddress.Text.Trim(),
                    Port = proxyPort,
                    Username = txt_UserName.Text.Trim(),
                    Password = txt_password.Password
                };

                // Removing first means Add never meets an existing "manual" key, so the list holds
                // only the latest manual entry.
                if (Global_Data.gv_ProxyList.Keys.Contains("manual"))
                {
                    Global_Data.gv_ProxyList.Remove("manual");
                }
                Global_Data.gv_ProxyList.Add("manual", selectedProxy);

                if (selectedProxy != null)
                {
                    this.Hide();
                    AlertWindow alertWindow = new AlertWindow("If any error, the popup will reappear in few seconds.. if not, client connected successfully to the server.");
                    alertWindow.ShowDialog();

                    connectivityResult = ProxyHelper.CheckConnectivity(selectedProxy);
                }
            }

            // If no proxy was selected, connectivityResult stays empty and is treated as a failure.
            if (connectivityResult.ToLower().Contains("ok"))
            {
                // Success is a case-insensitive substring match, so "OK" and "Status: ok" both
                // count.
                if (selectedProxy != null)
                {
                    // The proxy is saved for the agent before the process exits with code 0.
                    Global_Data.UpdateAgentProxyDetails(selectedProxy);
                }
                // Environment.Exit ends the process at once; control never returns to the window.
                Environment.Exit(0);
            }
            else
            {
                //checking the window attempt count - exiting application after 3 tries of incorrect address
                if (Global_Data.gv_WindowCount < 3)
                {
                    // The error branch runs while the count is below 3 and adds one each time.
                    // Starting from 0, three failures show an error and the fourth exits with code
                    // 1.
                    string errorMessage = string.Empty;
                    if (connectivityResult.ToLower().Contains("407"))
                    {
                        // 407 is HTTP Proxy Authentication Required, so it is reported as bad
                        // credentials.
                        errorMessage = "Username/Password is incorrect. Enter a valid Username/Password. Or contact your system administrator.";
                    }
                    else
                    {
                        errorMessage = connectivityResult;
                    }

                    // The popup shows the raw result, while the inline block below gets
                    // errorMessage, which is the friendlier text in the 407 case.
                    ErrorWindow errorWindow = new ErrorWindow(connectivityResult, 3.00);
                    // The hidden main window is shown again first, so it stays behind the modal
                    // popup. The popup blocks for its 3-second timeout before the inline error is
                    // set.
                    this.Show();
                    errorWindow.ShowDialog();
                    txt_Error_Block.Text = errorMessage;
                    txt_Error_Block.Visibility = Visibility.Visible;
                    errorGrid.Visibility = Visibility.Visible;
                    txt_Error_Block.HorizontalAlignment = HorizontalAlignment.Center;
                    txt_Error_Block.VerticalAlignment = VerticalAlignment.Center;
                    Global_Data.gv_WindowCount++;
                }
                else
                {
                    // Reached on a failure once three attempts have already been counted; exit
                    // code 1 reports failure.
                    Environment.Exit(1);
                }
            }

        }

        /// <summary>
        /// Radio Button Checked changed event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void r_Radio_Checked(object sender, RoutedEventArgs e)
        {
            // Every field is enabled and cleared first, then the branches below refill it or lock
            // it for the selected mode.
            txt_ProxyAddress.IsEnabled = true;
            txt_Port.IsEnabled = true;
            txt_UserName.IsEnabled = true;
            txt_password.IsEnabled = true;
            errorGrid.Visibility = Visibility.Hidden;
            txt_ProxyAddress.Clear();
            txt_Port.Clear();
            txt_UserName.Clear();
            txt_password.Clear();

            if (r_System.IsChecked == true)
            {
                if (Global_Data.gv_ProxyList.Keys.Contains("system"))
                {
                    ProxyDetails systemProxy = null;
                    Global_Data.gv_ProxyList.TryGetValue("system", out systemProxy);
                    if (systemProxy != null)
                    {
                        txt_ProxyAddress.Text = systemProxy.ProxyAddress;
                        txt_Port.Text = systemProxy.Port.ToString();
                        // A detected proxy's address and port are locked; only the username and
                        // password stay editable.
                        txt_ProxyAddress.IsEnabled = false;
                        txt_Port.IsEnabled = false;
                        txt_UserName.Text = systemProxy.Username;
                        txt_password.Password = systemProxy.Password;
                    }
                    else
                    {
                        // The key exists but holds no proxy: every field is locked, a 3-second
                        // error is shown, and the selection falls back to manual mode.
                        txt_ProxyAddress.IsEnabled = false;
                        txt_Port.IsEnabled = false;
                        txt_UserName.IsEnabled = false;
                        txt_password.IsEnabled = false;
                        errorGrid.Visibility = Visibility.Visible;
                        ErrorWindow errorWindow = new ErrorWindow("Error - No system proxy details detected, please try with auto detect/manual mode", 3.00);
                        errorWindow.ShowDialog();
                        r_Manual.IsChecked = true;

                    }
                }
                else
                {
                    // No system proxy was found at all; this takes the same fallback to manual
                    // mode as the null case above.
                    txt_ProxyAddress.IsEnabled = false;
                    txt_Port.IsEnabled = false;
                    txt_UserName.IsEnabled = false;
                    txt_password.IsEnabled = false;
                    errorGrid.Visibility = Visibility.Visible;
                    ErrorWindow errorWindow = new ErrorWindow("Error - No system proxy details detected, please try with auto detect/manual mode", 3.00);
                    errorWindow.ShowDialog();
                    r_Manual.IsChecked = true;
                }
            }
            else if (r_AutoDetected.IsChecked == true)
            {
                if (Global_Data.gv_ProxyList.Keys.Contains("auto"))
                {
                    ProxyDetails autoDetectedProxy = null;
                    Global_Data.gv_ProxyList.TryGetValue("auto", out autoDetectedProxy);
                    if (autoDetectedProxy != null)
                    {
                        txt_ProxyAddress.Text = autoDetectedProxy.ProxyAddress;
                        txt_Port.Text = autoDetectedProxy.Port.ToString();
                        txt_ProxyAddress.IsEnabled = false;
                        txt_Port.IsEnabled = false;
                        txt_UserName.Text = autoDetectedProxy.Username;
                        txt_password.Password = autoDetectedProxy.Password;
                    }
                    else
                    {
                        txt_ProxyAddress.IsEnabled = false;
                        txt_Port.IsEnabled = false;
                        txt_UserName.IsEnabled = false;
                        txt_password.IsEnabled = false;
                        errorGrid.Visibility = Visibility.Visible;
                        ErrorWindow errorWindow = new ErrorWindow("Error - No proxy detected automatically, please try with auto system proxy/manual mode", 3.00);
                        errorWindow.ShowDialog();
                        r_Manual.IsChecked = true;
                    }
                }
                else
                {
                    // No auto-detected proxy was found; this takes the same fallback to manual
                    // mode as the system branch.
                    txt_ProxyAddress.IsEnabled = false;
                    txt_Port.IsEnabled = false;
                    txt_UserName.IsEnabled = false;
                    txt_password.IsEnabled = false;
                    errorGrid.Visibility = Visibility.Visible;
                    ErrorWindow errorWindow = new ErrorWindow("Error - No proxy detected automatically, please try with auto system proxy/manual mode", 3.00);
                    errorWindow.ShowDialog();
                    r_Manual.IsChecked = true;
                }
            }

            else if (r_Manual.IsChecked == true)
            {
                txt_ProxyAddress.Clear();
                txt_Port.Clear();
                txt_UserName.Clear();
                txt_password.Clear();
            }
        }
    }

}
