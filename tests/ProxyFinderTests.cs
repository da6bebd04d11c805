/*
 * Tests the proxy finder's model against a prepared agent install. Each test first calls
 * Agent.Start, which sets the registry key and install directory that Global_Data and ProxyHelper
 * read. Some tests cover text lookup from properties files and proxy detection during
 * Global_Data.Initialize. Others cover ProxyHelper's system and automatic proxy lookups,
 * connectivity checks through a local TinyProxy, and writing a chosen proxy back to the agent.
 * Global_Data is static and shared, so each test sets every value it relies on before it acts.
 */
using System;
using System.Globalization;
using System.IO;
using DCProxyFinder.Model;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ProxyFinderTests
    {
        [Fact]
        public void AgentTextComesFromTheCultureFileElseTheDefaultOne()
        {
            string data = Agent.InstallDir + "data/";
            string cultureFile = data + "AgentApplicationResources_" + CultureInfo.InstalledUICulture.Name + ".properties";
            File.WriteAllText(data + "AgentApplicationResources.properties", "title=Default\n");
            // The culture file mixes a comment line, a plain pair, a value holding a second '='
            // and a line with no '='; the count of 1 below shows only the plain pair is kept.
            File.WriteAllText(cultureFile, "#note=skipped\ntitle=Proxy Settings\nurl=http://a?b=c\nno pair\n");
            // LoadI18Keys finds the data folder through agent_InstalledPath, so this must be set
            // before loading.
            Global_Data.agent_InstalledPath = Agent.InstallDir;

            Assert.Equal(0, I18NHandler.LoadI18Keys());
            Assert.Equal("Proxy Settings", I18NHandler.GetValueForKey("title"));
            // GetValueForKey returns an empty string for any key that was not kept, not null.
            Assert.Equal("", I18NHandler.GetValueForKey("#note"));
            Assert.Equal("", I18NHandler.GetValueForKey("url"));
            Assert.Equal(1, I18NHandler.hashValues.Count);

            // Once the culture file is gone, reloading falls back to the default file and its
            // title.
            File.Delete(cultureFile);
            Assert.Equal(0, I18NHandler.LoadI18Keys());
            Assert.Equal("Default", I18NHandler.GetValueForKey("title"));
        }

        [Theory]
        [InlineData("http", "http://dcserver.test:{0}")]
        [InlineData("HTTPS", "https://dcserver.test:8383")]
        public void StartUpOpensTheAgentKeyAndBuildsTheServerUrl(string protocol, string url)
        {
            Agent.Start(protocol: protocol);

            Assert.Equal(Agent.KeyPath, Global_Data.gv_agentRegPath);
            Assert.Equal(Agent.InstallDir, Global_Data.agent_InstalledPath);
            Assert.Equal(string.Format(url, Server.Port), Global_Data.gv_DCUrl);
            // Start alone detects no proxies, so the list stays empty.
            Assert.Empty(Global_Data.gv_ProxyList);
        }

        [Fact]
        public void StartUpBacksUpTheProxyOnceAndListsTheDetectedProxies()
        {
            RegistryKey agent = Agent.Start();
            agent.SetValue("ProxyServerName", "new.proxy:8080");
            using (Explorer explorer = new Explorer())
            {
                explorer.SetProxy(1, "system.proxy:3128");
                Environment.SetEnvironmentVariable("http_proxy", "http://auto.proxy:8080");
                // Initialize runs inside the Explorer scope so that the system proxy set there is
                // visible to it.
                Global_Data.Initialize();
            }

            RegistryKey backup = agent.OpenSubKey("ProxyBackup");
            // The backup holds old.proxy:3128, not the name written just before Initialize,
            // matching the test's claim that the backup is taken once.
            Assert.Equal("old.proxy:3128", backup.GetValue("ProxyServerName"));
            Assert.Equal("olduser", backup.GetValue("ProxyUserName"));
            Assert.Equal("", backup.GetValue("ProxyPassword"));
            // gv_ProxyList is keyed by source: "auto" comes from http_proxy and "system" from the
            // Explorer setting.
            Assert.Equal("auto.proxy", Global_Data.gv_ProxyList["auto"].ProxyAddress);
            Assert.Equal("system.proxy", Global_Data.gv_ProxyList["system"].ProxyAddress);
        }

        [Fact]
        public void AutoProxyIsTheSystemsProxyForTheServer()
        {
            Uri server = new Uri("http://dcserver.test:8020");
            Environment.SetEnvironmentVariable("http_proxy", "http://auto.proxy:8080");
            ProxyDetails pd = ProxyHelper.CheckAutoGlobalProxyForRequest(server);
            Assert.Equal("auto.proxy", pd.ProxyAddress);
            Assert.Equal(8080, pd.Port);

            // With http_proxy cleared, no automatic proxy is found and the result is null.
            Environment.SetEnvironmentVariable("http_proxy", null);
            Assert.Null(ProxyHelper.CheckAutoGlobalProxyForRequest(server));
        }

        [Theory]
        [InlineData(1, "system.proxy:3128", "system.proxy", 3128)]
        [InlineData(1, "http://system.proxy", "system.proxy", 80)]
        [InlineData(1, "https://system.proxy", "system.proxy", 443)]
        [InlineData(1, "http=system.proxy:3128;https=secure.proxy:3129", "system.proxy", 3128)]
        [InlineData(0, "system.proxy:3128", null, 0)]
        public void SystemProxyIsTheSignedInUsersWhenEnabled(int enable, string server, string address, int port)
        {
            Agent.Start();
            using (Explorer explorer = new Explorer())
            {
                explorer.SetProxy(enable, server);
                ProxyDetails pd = ProxyHelper.FetchSystemProxy();
                Assert.Equal(address, pd?.ProxyAddress);
                // A null result is read as port 0 so the disabled row can be compared.
                Assert.Equal(port, pd?.Port ?? 0);
            }
        }

        [Fact]
        public void SystemProxyFallsBackToTheMachinesSettings()
        {
            Agent.Start();
            // The machine-wide settings are used because the Explorer here sets no user proxy.
            RegistryKey settings = Registry.LocalMachine.CreateSubKey(Agent.InternetSettings);
            settings.SetValue("ProxyEnable", 1);
            settings.SetValue("ProxyServer", "machine.proxy:8080");
            using (new Explorer())
            {
                Assert.Equal("machine.proxy", ProxyHelper.FetchSystemProxy().ProxyAddress);
            }
        }

        [Fact]
        public void ConnectivityCheckReachesTheServerThroughTheProxy()
        {
            // The server address passed to Start is the test server, which the proxy relays to.
            Agent.Start(Server.Name);
            using (TinyProxy proxy = new TinyProxy())
            {
                // Each check releases its connection: a third one does not wait for the first two.
                for (int check = 0; check < 3; check++)
                {
                    Assert.Equal("OK", ProxyHelper.CheckConnectivity(Proxy(proxy, "", "")));
                }
            }
        }

        [Fact]
        public void ConnectivityCheckSendsCredentialsOnlyWhenBothAreGiven()
        {
            Agent.Start(Server.Name);
            using (TinyProxy proxy = new TinyProxy("agent", "s3cret"))
            {
                // With a username but no password no credentials are sent, so the proxy answers
                // 407.
                Assert.Contains("(407)", ProxyHelper.CheckConnectivity(Proxy(proxy, "agent", "")));
                Assert.Equal("OK", ProxyHelper.CheckConnectivity(Proxy(proxy, "agent", "s3cret")));
            }
        }

        [Fact]
        public void ConnectivityCheckGoesToTheServerAddressArgument()
        {
            Agent.Start("dcserver.invalid");
            // gv_ServerAddressArgs overrides the unresolvable address given to Start.
            Global_Data.gv_ServerAddressArgs = Server.Name;
            using (TinyProxy proxy = new TinyProxy())
            {
                Assert.Equal("OK", ProxyHelper.CheckConnectivity(Proxy(proxy, "", "")));
            }
        }

        [Fact]
        public void SavingWritesTheProxyIntoTheAgentsKeys()
        {
            Agent.Start();
            RegistryKey agent = Global_Data.r_AgentRegistry;
            // The password is stored in a file named from the key path with each backslash
            // replaced by '_'.
            string store = "/tmp/selfservicedll/" + Agent.KeyPath.Replace('\\', '_');
            File.Delete(store);
            Global_Data.UpdateAgentProxyDetails(new ProxyDetails { ProxyAddress = "proxy.test", Port = 3128, Username = "agent", Password = "s3cret" });
            Assert.Equal("proxy.test:3128", agent.GetValue("ProxyServerName"));
            Assert.Equal("agent", agent.GetValue("ProxyUserName"));
            // The password is read back from that file; the registry holds only the name and user.
            Assert.Equal("s3cret", File.ReadAllText(store));

            agent.SetValue("ProxyPassword", "old");
            // Port 0 drops the ":port" suffix, and an empty password clears the earlier registry
            // value.
            Global_Data.UpdateAgentProxyDetails(new ProxyDetails { ProxyAddress = "proxy.test", Port = 0, Username = "", Password = "" });
            Assert.Equal("proxy.test", agent.GetValue("ProxyServerName"));
            Assert.Equal("", agent.GetValue("ProxyPassword"));
        }

        static ProxyDetails Proxy(TinyProxy proxy, string username, string password)
        {
            // Every check goes through the TinyProxy listening on loopback at its own port.
            return new ProxyDetails { ProxyAddress = "127.0.0.1", Port = proxy.Port, Username = username, Password = password };
        }
    }
}
