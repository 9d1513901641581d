namespace RemoteSitesConnector.Configuration
{
    /// <summary>
    /// One configured remote BIS server
    /// </summary>
    public class BisServer
    {
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
