/*
 * Finds proxy candidates and tests them against the server. CheckAutoGlobalProxyForRequest asks
 * the system proxy settings which proxy to use for the server URL. FetchSystemProxy finds the
 * explorer process in this session and gets its owner's SID through ExGetProcessInfoByPID,
 * DumpUserInfo and ProcessTokenToSid. It then reads that user's Internet Settings from HKEY_USERS,
 * falling back to HKEY_LOCAL_MACHINE. Both finders return null when they find nothing.
 * CheckConnectivity sends one request through a given candidate and returns the result as text.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;
using System.Diagnostics;
using System.Net.Security;

namespace DCProxyFinder.Model
{
    class ProxyHelper
    {
        #region NativeMethods
        /// <summary>
        /// Values start at 1 so they line up with the Windows token information classes. Only
        /// TokenUser is passed in this code.
        /// </summary>
        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId
        }
        /// <summary>
        /// Sequential layout so PtrToStructure can read the native TOKEN_USER: a SID pointer
        /// followed by its attribute flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_USER
        {
            public _SID_AND_ATTRIBUTES User;
        }
        public struct _SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public Int32 Attributes;
        }

        [DllImport("advapi32", SetLastError = true)]
        private static extern Boolean OpenProcessToken(
            IntPtr ProcessHandle,         // handle to process 
            Int32 DesiredAccess,          // desired access to process
            ref IntPtr TokenHandle        // handle to open access token 
            );
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetTokenInformation(IntPtr hToken,
            TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr TokenInformation,
            int tokenInfoLength, ref int reqLength);

        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
            IntPtr pSID,
            [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        [DllImport("advapi32")]
        private static extern int GetLengthSid(IntPtr pSid);

        [DllImport("advapi32", SetLastError = true)]
        private static extern bool CopySid(int nDestinationSidLength, IntPtr pDestinationSid, IntPtr pSourceSid);
        #endregion
        /// <summary>
        /// On success, SID is a heap copy that the caller must free with Marshal.FreeHGlobal. It
        /// returns false if the token cannot be opened for query, and also on any exception.
        /// </summary>
        public static bool DumpUserInfo(IntPtr processHandle, out IntPtr SID)
        {
            IntPtr hToken = new IntPtr();
            Boolean success = false;
            SID = new IntPtr();
            try
            {
                if (OpenProcessToken(processHandle, (int)TokenAccessLevels.Query, ref hToken))
                {

                    WindowsIdentity ident = new WindowsIdentity(hToken);
                    success = ProcessTokenToSid(hToken, out SID);
                    ident.Dispose();
                    // The token handle is closed only after the SID has been copied out of the
                    // token data.
                    CloseHandle(hToken);
                }
                return success;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reads TokenUser into a fixed 256-byte buffer. If the data needs more room,
        /// GetTokenInformation fails and false is returned. The SID lies in that buffer, so SID is
        /// set to a copy, which the caller frees with Marshal.FreeHGlobal.
        /// </summary>
        private static bool ProcessTokenToSid(IntPtr token, out IntPtr SID)
        {
            TOKEN_USER tokUser;
            const int bufLength = 256;
            IntPtr tu = Marshal.AllocHGlobal(bufLength);
            SID = new IntPtr();
            try
            {
                int cb = bufLength;
                // cb is passed both as the buffer size and as the length that comes back.
                bool success = GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, tu, cb, ref cb);
                if (success)
                {
                    tokUser = (TOKEN_USER)Marshal.PtrToStructure(tu, typeof(TOKEN_USER));
                    int sidLength = GetLengthSid(tokUser.User.Sid);
                    // The SID is copied because the pointer in tokUser points into tu, which is
                    // freed in the finally block.
                    SID = Marshal.AllocHGlobal(sidLength);
                    CopySid(sidLength, SID, tokUser.User.Sid);
                }
                return success;
            }
            catch
            {
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(tu);
            }
        }
        /// <summary>
        /// Returns the process name, or "Unknown" if the process has exited or its handle cannot be
        /// opened. SID stays empty when no SID was obtained.
        /// </summary>
        public static string ExGetProcessInfoByPID(int PID, out string SID)
        {
            IntPtr pSid = new IntPtr();
            SID = "";
            try
            {
                Process p = Process.GetProcessById(PID);
                if (DumpUserInfo(p.Handle, out pSid))
                {
                    // The native copy is freed once it has been converted to text such as
                    // "S-1-5-21-...".
                    ConvertSidToStringSid(pSid, ref SID);
                    Marshal.FreeHGlobal(pSid);
                }
                return p.ProcessName;
            }
            catch
            {
                return "Unknown";
            }
        }
        public static ProxyDetails FetchSystemProxy()
        {
            Process[] processlist = Process.GetProcessesByName("explorer");
            ProxyDetails pd = null;
            string SID = string.Empty;
            // Takes the first explorer process in the same session as this process. If there is
            // none, the method returns null without reading the registry.
            Process p = processlist.Where(a => a.SessionId == Process.GetCurrentProcess().SessionId).FirstOrDefault();
            if (p != null)
            {
                ExGetProcessInfoByPID(p.Id, out SID);
                if (!SID.Equals(string.Empty))
                {
                    RegistryKey regKeyForuser = null;
                    try
                    {
                        //HKEY_USERS\<SID of logged-on user>\Software\Microsoft\Windows\CurrentVersion\Internet Settings        
                        regKeyForuser = Registry.Users.OpenSubKey(string.Format(@"{0}\{1}", SID, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings"));
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    try
                    {
                        int ProxyEnabled = 0;
                        string proxyEnableValue = "";
                        try
                        {
                            proxyEnableValue = regKeyForuser.GetValue("ProxyEnable").ToString();
                        }
                        catch (Exception)
                        {
                            //if sid res not found.. try hklm
                            regKeyForuser = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings");
                            try
                            {
                                proxyEnableValue = regKeyForuser.GetValue("ProxyEnable").ToString();
                            }
                            catch (Exception)
                            {
                                return null;
                            }
                        }

                        if (proxyEnableValue != null)
                        {
                            // ProxyEnable is a DWORD, so its text is "1" when the proxy is on.
                            // Only exactly 1 counts as enabled.
                            int.TryParse(proxyEnableValue, out ProxyEnabled);
                        }

                        //if Proxy is anabled then get Proxy details                
                        if (ProxyEnabled == 1)
                        {
                            string proxyValue = "";
                            try
                            {
                                proxyValue = regKeyForuser.GetValue("ProxyServer").ToString();
                            }
                            catch (Exception)
                            {
                                return null;
                            }
                            // A list of proxies per protocol ("http=host:port;https=host:port")
                            // gives the one for the server's protocol, or none.
                            if (proxyValue.Contains("="))
                            {
                                string protocolEntry = Global_Data.gv_serverProtocol.Replace("://", "=");
                                proxyValue = proxyValue.ToLower().Split(';').Where(a => a.StartsWith(protocolEntry)).Select(a => a.Substring(protocolEntry.Length)).FirstOrDefault() ?? "";
                            }
                            if (proxyValue != "")
                            {
                                pd = new ProxyDetails();
                                // The default port is 443 for values containing "https", 80
                                // for those containing "http" and 443 otherwise.
                                int default_port = 443;
                                if (proxyValue.ToLower().Contains("https"))
                                {
                                    default_port = 443;
                                }
                                else if (proxyValue.ToLower().Contains("http"))
                                {
                                    default_port = 80;
                                }
                                string[] server_details = proxyValue.ToLower().Replace("https://", "").Replace("http://", "").Replace("/", "").Split(':');
                                if (server_details.Length == 2)
                                {
                                    pd.ProxyAddress = server_details[0];
                                    pd.Port = int.Parse(server_details[1]);
                                }
                                else if (server_details.Length == 1)
                                {
                                    pd.ProxyAddress = server_details[0];
                                    pd.Port = default_port;
                                }
                                // The credentials come from the default network credentials of
                                // this process, not from the registry.
                                pd.Username = CredentialCache.DefaultNetworkCredentials.UserName;
                                pd.Password = CredentialCache.DefaultNetworkCredentials.Password;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    finally
                    {
                        if (regKeyForuser != null)
                        {
                            regKeyForuser.Close();
                        }
                    }
                }
            }
            return pd;
        }
        /// <summary>
        /// GetSystemWebProxy follows the system proxy settings, including auto-configuration.
        /// GetProxy returns the same URI when no proxy applies, which the Uri comparison detects.
        /// </summary>
        public static ProxyDetails CheckAutoGlobalProxyForRequest(Uri resource)
        {
            ProxyDetails pd = null;
            IWebProxy systemWebProxy = WebRequest.GetSystemWebProxy();
            Uri tmpUri = systemWebProxy.GetProxy(resource);
            if (tmpUri != resource)
            {
                pd = new ProxyDetails();
                pd.ProxyAddress = tmpUri.Host;
                pd.Port = tmpUri.Port;

                Console.WriteLine("Proxy for {0} is {1}", resource.OriginalString, tmpUri.ToString());                
            }
            return pd;
        }
        public static string CheckConnectivity(ProxyDetails proxies)
        {
            HttpWebRequest httpReq = null;
            // A host from gv_ServerAddressArgs takes priority over gv_DCUrl, with the protocol and
            // port still taken from PopulateServerInfo.
            if (!Global_Data.gv_ServerAddressArgs.Equals(string.Empty))
                httpReq = (HttpWebRequest)System.Net.WebRequest.Create(Global_Data.gv_serverProtocol + Global_Data.gv_ServerAddressArgs + ":" + Global_Data.gv_serverPort.ToString());
            else
                httpReq = (HttpWebRequest)System.Net.WebRequest.Create(Global_Data.gv_DCUrl);

            WebProxy httpReqProxy = new WebProxy();
            string proxyAddress = proxies.ProxyAddress.ToLower().Replace("http://", "").Replace("https://", "");
            Uri tmpUri = new Uri(@"http://" + proxyAddress + ":" + proxies.Port.ToString());
            httpReqProxy.Address = tmpUri;
            // Credentials are set only when both username and password are non-empty. Both must be
            // non-null.
            if (!proxies.Username.Equals(string.Empty) && !proxies.Password.Equals(string.Empty))
                httpReqProxy.Credentials = new System.Net.NetworkCredential(proxies.Username, proxies.Password);           
            httpReq.Proxy = httpReqProxy;
            try
            {
                // Success returns the status name, such as "OK". A WebException, including HTTP
                // error statuses, returns its message. Other exceptions, such as a bad proxy URI
                // at 604, are thrown to the caller.
                using (HttpWebResponse response = (HttpWebResponse)httpReq.GetResponse())
                {
                    return response.StatusCode.ToString();
                }
            }
            catch (System.Net.WebException hException)
            {
                return hException.Message;
            }
        }
    }
}
