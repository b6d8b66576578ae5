namespace bos_updater_ng
{
    /// <summary>
    /// One entry of the skin's server feed, a JSON array such as
    /// [{"name": "Server 1", "players": 12}]; a row of the servers list shows ToString().
    /// </summary>
    public class ServerInfo
    {
        public string name { get; set; }
        public int players { get; set; }

        public override string ToString()
        {
            return name + " (" + players + ")";
        }
    }
}
