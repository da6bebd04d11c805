using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DCProxyFinder.Model;
using Microsoft.Win32;
using Xunit;

// Global_Data holds the program's state in static members: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The agent as its installer leaves it, in a registry folder of the tests' own
    /// (MONO_REGISTRY_PATH), with its install folder beside it.
    /// </summary>
    static class Agent
    {
        public const string KeyPath = @"SOFTWARE\WOW6432Node\ZenvaTix\DesktopCentral\DCAgent";
        public const string InternetSettings = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings";
        public static readonly string InstallDir = Path.Combine(Path.GetTempPath(), "dcagent-" + Guid.NewGuid().ToString("N")) + "/";

        static Agent()
        {
            Directory.CreateDirectory(InstallDir + "data");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", InstallDir + "registry");
        }

        /// <summary>
        /// Writes a fresh agent key, no system proxy and no auto proxy, then runs the program's
        /// start-up on it.
        /// </summary>
        public static RegistryKey Start(string serverName = "dcserver.test", string protocol = "http")
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            Registry.LocalMachine.DeleteSubKeyTree(InternetSettings, false);
            foreach (string user in Registry.Users.GetSubKeyNames())
            {
                Registry.Users.DeleteSubKeyTree(user);
            }
            RegistryKey agent = Registry.LocalMachine.CreateSubKey(KeyPath);
            agent.SetValue("DCAgentInstallDir", InstallDir);
            agent.SetValue("ProxyServerName", "old.proxy:3128");
            agent.SetValue("ProxyUserName", "olduser");
            RegistryKey info = agent.CreateSubKey("ServerInfo");
            foreach (string name in new[] { "DCLastAccessName", "DCServerFlatName", "DCServerIPAddress", "DCServerName", "DCServerSecIPAddress" })
            {
                info.SetValue(name, serverName);
            }
            info.SetValue("DCServerProtocol", protocol);
            info.SetValue("DCServerPort", Server.Port.ToString());
            info.SetValue("DCServerSecurePort", "8383");
            Environment.SetEnvironmentVariable("http_proxy", null);
            Global_Data.gv_ServerAddressArgs = string.Empty;
            Global_Data.Initialize();
            return agent;
        }
    }

    /// <summary>
    /// The agent's server: answers every request with 200 on 127.0.0.2, which Mono, unlike
    /// localhost, sends through a proxy when it is named [::ffff:127.0.0.2].
    /// </summary>
    static class Server
    {
        public const string Name = "[::ffff:127.0.0.2]";
        static readonly TcpListener listener = Listen();
        public static readonly int Port = ((IPEndPoint)listener.LocalEndpoint).Port;

        static TcpListener Listen()
        {
            TcpListener tcp = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            tcp.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = tcp.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            return tcp;
        }
    }

    /// <summary>
    /// Debian's tinyproxy on a free loopback port, with BasicAuth when a user is given.
    /// </summary>
    sealed class TinyProxy : IDisposable
    {
        public readonly int Port;
        readonly Process process;

        public TinyProxy(string user = null, string password = null)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string config = Path.Combine(Agent.InstallDir, "tinyproxy" + Port + ".conf");
            File.WriteAllText(config, "Port " + Port + "\nListen 127.0.0.1\nTimeout 10\n" + (user == null ? "" : "BasicAuth " + user + " " + password + "\n"));
            process = Process.Start(new ProcessStartInfo("tinyproxy", "-d -c " + config) { UseShellExecute = false, RedirectStandardError = true });
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The signed-in user's explorer process: a copy of /bin/sleep named explorer.
    /// </summary>
    sealed class Explorer : IDisposable
    {
        public readonly Process Process;

        public Explorer()
        {
            string path = Path.Combine(Agent.InstallDir, "explorer");
            if (!File.Exists(path))
            {
                File.Copy("/bin/sleep", path);
            }
            Process = Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
        }

        /// <summary>
        /// Sets the manual proxy in the Internet Settings of this process's user.
        /// </summary>
        public void SetProxy(int enable, string server)
        {
            string sid;
            ProxyHelper.ExGetProcessInfoByPID(Process.Id, out sid);
            RegistryKey settings = Registry.Users.CreateSubKey(sid + @"\" + Agent.InternetSettings);
            settings.SetValue("ProxyEnable", enable);
            settings.SetValue("ProxyServer", server);
        }

        public void Dispose()
        {
            Process.Kill();
            Process.WaitForExit();
        }
    }
}
