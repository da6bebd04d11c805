/*
 * Holds process-wide state for the tool: the agent's registry keys, the server address and a list
 * of proxy candidates keyed by where they came from. Initialize runs at startup. It exits if
 * another copy is running, opens the agent key, loads the localized text and builds gv_DCUrl from
 * the ServerInfo key. It then saves a backup of the agent's proxy settings and asks ProxyHelper
 * for the auto-detected and system proxies, storing them as "auto" and "system".
 * UpdateAgentProxyDetails later writes a chosen candidate back into the agent key. The
 * "backupCompleted" flag makes sure the first backup is never overwritten.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
namespace DCProxyFinder.Model
{
    class Global_Data
    {
        /// <summary>
        /// Native export that stores the proxy password for the agent. It takes the plain password
        /// and the agent's key path under HKEY_LOCAL_MACHINE. Strings are marshalled as ANSI and
        /// the call uses cdecl.
        /// </summary>
        [DllImport("selfservicedll.dll", CharSet = CharSet.Ansi, EntryPoint = "SetProxyPasswordFromUI", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetProxyPasswordFromUI(string proxyPassword, string agent_path);

        public static int gv_WindowCount = 0;
        /// <summary>
        /// When this is non-empty, CheckConnectivity uses it as the host in place of gv_DCUrl,
        /// together with gv_serverProtocol and gv_serverPort.
        /// </summary>
        public static string gv_ServerAddressArgs = string.Empty;

        /// <summary>
        /// Path of the agent key under HKEY_LOCAL_MACHINE, chosen by OS bitness in Initialize. It
        /// is also passed to SetProxyPasswordFromUI.
        /// </summary>
        public static string gv_agentRegPath = string.Empty;
        /// <summary>
        /// Read from DCAgentInstallDir. I18NHandler appends "data" straight to it, so the value
        /// must end with a path separator for the data folder to be found.
        /// </summary>
        public static string agent_InstalledPath { get; set; }
        /// <summary>
        /// Opened writable in Initialize. If the agent key does not exist, this stays null and
        /// r_ServerInfo and r_ProxyDetector are never set.
        /// </summary>
        public static RegistryKey r_AgentRegistry { get; set; }
        public static RegistryKey r_ServerInfo { get; set; }
        public static RegistryKey r_ProxyDetector { get; set; }
        /// <summary>
        /// True on a 64-bit OS, which selects the WOW6432Node registry path.
        /// </summary>
        public static bool is_Wow_64 { get; set; }

        /// <summary>
        /// Filled by PopulateServerInfo. gv_serverPort, gv_serverProtocol and gv_DCUrl are derived
        /// from it there.
        /// </summary>
        public static ServerInfo server_info { get; set; }
        public static int gv_serverPort { get; set; }
        public static string gv_serverProtocol { get; set; }
        public static string gv_DCUrl { get; set; }

        public static bool isRebranded { get; set; }

        /// <summary>
        /// Candidates keyed by source, for example "auto" and "system". Dictionary.Add throws on a
        /// duplicate key, so each key is added once per fresh dictionary.
        /// </summary>
        public static Dictionary<string, ProxyDetails> gv_ProxyList { get; set; }

        public static void BackupProxyDetails()
        {
            // CreateSubKey opens ProxyBackup if it exists and creates it otherwise.
            RegistryKey backup_Registry = r_AgentRegistry.CreateSubKey("ProxyBackup");
            string backupCompleted = string.Empty;
            try
            {
                // A missing flag makes GetValue return null, so ToString throws. The empty catch
                // then leaves backupCompleted empty, which means no backup has been made yet.
                backupCompleted = backup_Registry.GetValue("backupCompleted").ToString();
            }
            catch (Exception) { }

            string serverName = string.Empty;
            string byPass = string.Empty;
            string username = string.Empty;
            string password = string.Empty;
            // Any value other than "yes", in any case, starts a backup. Once the flag is set,
            // later calls, including the one in UpdateAgentProxyDetails, keep the first snapshot.
            if (backupCompleted.Equals(string.Empty) || !backupCompleted.ToLower().Equals("yes"))
            {
                try
                {
                    serverName = r_AgentRegistry.GetValue("ProxyServerName").ToString();
                }
                catch (Exception) { }
                try
                {
                    byPass = r_AgentRegistry.GetValue("ProxyByPass").ToString();
                }
                catch (Exception) { }
                try
                {
                    username = r_AgentRegistry.GetValue("ProxyUserName").ToString();
                }
                catch (Exception) { }
                try
                {
                    password = r_AgentRegistry.GetValue("ProxyPassword").ToString();
                }
                catch (Exception) { }
                // Missing values are saved as empty strings, so the backup always holds all four
                // names. The password is copied exactly as the agent key stores it.
                if (!serverName.Equals(string.Empty))
                {
                    backup_Registry.SetValue("ProxyServerName", serverName);
                }
                else
                {
                    backup_Registry.SetValue("ProxyServerName", "");
                }
                if (!byPass.Equals(string.Empty))
                {
                    backup_Registry.SetValue("ProxyByPass", byPass);
                }
                else
                {
                    backup_Registry.SetValue("ProxyByPass", "");
                }
                if (!username.Equals(string.Empty))
                {
                    backup_Registry.SetValue("ProxyUserName", username);
                }
                else
                {
                    backup_Registry.SetValue("ProxyUserName", "");
                }
                if (!password.Equals(string.Empty))
                {
                    backup_Registry.SetValue("ProxyPassword", password);
                }
                else
                {
                    backup_Registry.SetValue("ProxyPassword", "");
                }     
                backup_Registry.SetValue("backupCompleted", "yes");
            }
            backup_Registry.Close();
        }

        public static void UpdateAgentProxyDetails(ProxyDetails pd)
        {
            // The backup must come before the agent values below are overwritten; otherwise the
            // original settings would be lost. It does nothing if a backup already exists.
            BackupProxyDetails();
            string agentProxyServerName = string.Empty;

            if (!pd.ProxyAddress.Equals(string.Empty))
            {
                agentProxyServerName = pd.ProxyAddress;
                // A port of 0 or less is left off. For example, "host" with Port 8080 becomes
                // "host:8080", and with Port 0 it stays "host".
                if (pd.Port>0)
                {
                    agentProxyServerName = agentProxyServerName + ":" + pd.Port.ToString();
                }
            }
            if (!agentProxyServerName.Equals(string.Empty))
            {
                r_AgentRegistry.SetValue("ProxyServerName", agentProxyServerName);
            }
            else
            {
                r_AgentRegistry.SetValue("ProxyServerName", "");
            }
            // Username and Password must not be null, because Equals is called on them.
            if (!pd.Username.Equals(string.Empty))
            {
                r_AgentRegistry.SetValue("ProxyUserName", pd.Username);
            }
            else
            {
                r_AgentRegistry.SetValue("ProxyUserName", "");
            }
            // A non-empty password is stored through the native export, not written directly. An
            // empty one clears ProxyPassword in the registry.
            if (!pd.Password.Equals(string.Empty))
            {
                SetProxyPasswordFromUI(pd.Password, Global_Data.gv_agentRegPath);
            }
            else
            {
                r_AgentRegistry.SetValue("ProxyPassword", "");
            }
        }

        /// <summary>
        /// Every value read here must exist, and both ports must parse as integers. Otherwise
        /// GetValue(...).ToString() or int.Parse throws, and nothing here catches it.
        /// </summary>
        public static void PopulateServerInfo()
        {
            server_info = new ServerInfo();
            server_info.DCLastAccessName = r_ServerInfo.GetValue("DCLastAccessName").ToString();
            server_info.DCServerFlatName = r_ServerInfo.GetValue("DCServerFlatName").ToString();
            server_info.DCServerIPAddress = r_ServerInfo.GetValue("DCServerIPAddress").ToString();
            server_info.DCServerName = r_ServerInfo.GetValue("DCServerName").ToString();
            server_info.DCServerPort = int.Parse(r_ServerInfo.GetValue("DCServerPort").ToString());
            server_info.DCServerProtocol = r_ServerInfo.GetValue("DCServerProtocol").ToString();
            server_info.DCServerSecIPAddress = r_ServerInfo.GetValue("DCServerSecIPAddress").ToString();
            server_info.DCServerSecurePort = int.Parse(r_ServerInfo.GetValue("DCServerSecurePort").ToString());
            if (server_info.DCServerProtocol.ToLower().Equals("https"))
            {
                gv_serverPort = server_info.DCServerSecurePort;
                gv_serverProtocol = "https://";
            }
            else
            {
                gv_serverPort = server_info.DCServerPort;
                gv_serverProtocol = "http://";
            }
            gv_DCUrl = gv_serverProtocol + server_info.DCLastAccessName + ":" + gv_serverPort.ToString();
        }

        public static bool IsApplicationAlreadyRunning()
        {
            // The count includes this process, so more than one means another process with the
            // same name is running.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The order matters. The registry keys must be opened first, because the localized text
        /// needs agent_InstalledPath and PopulateServerInfo needs r_ServerInfo. The backup runs
        /// before any proxy discovery.
        /// </summary>
        public static void Initialize()
        {
            if (IsApplicationAlreadyRunning())
            {
                // Exits with code 1 before any registry or file access.
                Environment.Exit(1);
            }
            Global_Data.gv_WindowCount = 1;
            // Is64BitOperatingSystem reports the OS bitness, not the bitness of this process.
            is_Wow_64 = System.Environment.Is64BitOperatingSystem;
            if (is_Wow_64)
            {
                Global_Data.gv_agentRegPath = @"SOFTWARE\WOW6432Node\ZenvaTix\DesktopCentral\DCAgent";
                r_AgentRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\ZenvaTix\DesktopCentral\DCAgent", true);
            }
            else
            {
                Global_Data.gv_agentRegPath = @"SOFTWARE\ZenvaTix\DesktopCentral\DCAgent";
                r_AgentRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZenvaTix\DesktopCentral\DCAgent", true);
            }
            if (r_AgentRegistry != null)
            {
                agent_InstalledPath = r_AgentRegistry.GetValue("DCAgentInstallDir").ToString();
                r_ServerInfo = r_AgentRegistry.OpenSubKey("ServerInfo", true);
                try
                {
                    // CreateSubKey makes sure DCProxyDetails exists. If that throws, the catch
                    // still tries to open an existing key, which leaves r_ProxyDetector null when
                    // neither call succeeds.
                    r_AgentRegistry.CreateSubKey("DCProxyDetails").Close();
                    r_ProxyDetector = r_AgentRegistry.OpenSubKey("DCProxyDetails", true);
                }
                catch (Exception)
                {
                    r_ProxyDetector = r_AgentRegistry.OpenSubKey("DCProxyDetails", true);
                }
            }
            I18NHandler.LoadI18Keys();
            // A new dictionary is made before the two Add calls, so "auto" and "system" cannot
            // collide within one run.
            gv_ProxyList = new Dictionary<string, ProxyDetails>();
            PopulateServerInfo();
            BackupProxyDetails();
            // A null result means the system sends requests for the server URL directly, without a
            // proxy.
            ProxyDetails pd = ProxyHelper.CheckAutoGlobalProxyForRequest(new Uri(gv_DCUrl));
            if (pd!=null)
            {
               gv_ProxyList.Add("auto", pd);
            }
            // Reads the logged-on user's registry settings, which can differ from what the auto
            // lookup above reports for this process.
            pd = ProxyHelper.FetchSystemProxy();
            if (pd != null)
            {
                gv_ProxyList.Add("system", pd);
            }
        }           
    }
}
