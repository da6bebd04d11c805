namespace DCProxyFinder.Model
{
    /// <summary>
    /// One proxy candidate. Text members are compared with Equals, so they must not be null.
    /// </summary>
    class ProxyDetails
    {
        public string ProxyAddress { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
