namespace DCProxyFinder.Model
{
    /// <summary>
    /// One proxy candidate. Prot holds the port number. Text members are compared with Equals, so
    /// they must not be null.
    /// </summary>
    class ProxyDetails
    {
        public string ProxyAddress { get; set; }
        public int Prot { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
