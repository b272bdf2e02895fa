/*
 * Exercises how FirewallManager adds, counts, reports failed adds and clears block rules in the
 * RulesFile provided by TestFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AlneVel.Tests
{
    public class FirewallManagerTests : TestFiles
    {
        [Fact]
        public void AddsNewAddressesCountsRuledOnesAndSkipsMalformed()
        {
            var firewall = new FirewallManager();
            Assert.True(firewall.AddIPToFirewall("198.51.100.7"));

            var result = firewall.AddIPsToFirewall(new List<string> { "192.0.2.1", "198.51.100.7", "", " ", "192.0.2.300", "not an ip", "203.0.113.9" });

            Assert.Equal(2, result.Added);
            Assert.Equal(1, result.Existed);
            Assert.Equal(0, result.Failed);
            // Insertion order: the single earlier add comes before the two addresses added in the
            // batch.
            Assert.Equal(new[] { "198.51.100.7", "192.0.2.1", "203.0.113.9" }, firewall.GetExistingBlockedIPs());
        }

        [Fact]
        public void FailedAddsAreCountedWithNetshMessage()
        {
            // Pointing the rules file into a folder that does not exist makes every add fail, with
            // the message checked below.
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", "/nonexistent-folder/rules.txt");
            var firewall = new FirewallManager();

            var result = firewall.AddIPsToFirewall(new List<string> { "192.0.2.1", "192.0.2.2" });

            Assert.Equal(0, result.Added);
            Assert.Equal(2, result.Failed);
            Assert.Equal(new[] { "192.0.2.1", "192.0.2.2" }, result.LastFailedIPs);
            Assert.Contains("requires elevation", result.LastError);
        }

        [Fact]
        public void ClearRemovesOnlyTheProgramsRules()
        {
            // A rule with another name, tab-separated like the program's own, must survive the
            // clear byte for byte.
            File.WriteAllText(RulesFile, "Other rule\tin\tallow\t192.0.2.50\n");
            var firewall = new FirewallManager();
            firewall.AddIPsToFirewall(new List<string> { "192.0.2.1", "203.0.113.9" });

            Assert.True(firewall.RemoveAllAlvetoRules());

            Assert.Empty(firewall.GetExistingBlockedIPs());
            Assert.Equal("Other rule\tin\tallow\t192.0.2.50\n", File.ReadAllText(RulesFile));
        }
    }
}
