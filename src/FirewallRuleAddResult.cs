using System.Collections.Generic;

namespace AlneVel
{
    /// <summary>
    /// Counts of one AddIPsToFirewall call, with the addresses that failed and the last failure's
    /// message.
    /// </summary>
    public class FirewallRuleAddResult
    {
        public int Added { get; set; }
        public int Existed { get; set; }
        public int Failed { get; set; }
        public List<string> LastFailedIPs { get; private set; } = new List<string>();
        public string LastError { get; set; }
    }
}
