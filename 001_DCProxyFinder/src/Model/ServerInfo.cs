/*
 * Holds the server connection values that PopulateServerInfo reads from the agent's ServerInfo
 * registry key. DCServerProtocol decides which of the two ports is used.
 */
namespace DCProxyFinder.Model
{
    class ServerInfo
    {
        public string DCLastAccessName { get; set; }
        public string DCServerFlatName { get; set; }
        public string DCServerIPAddress { get; set; }
        public string DCServerName { get; set; }
        public int DCServerPort { get; set; }
        public string DCServerProtocol { get; set; }
        public string DCServerSecIPAddress { get; set; }
        public int DCServerSecurePort { get; set; }
    }
}
