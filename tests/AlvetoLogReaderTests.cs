/*
 * Checks ReadIPsFromLogDb against a real SQLite file built by CreateLogDb, and against a missing
 * or non-SQLite file at LogDbPath.
 */
using System.IO;
using Xunit;

namespace AlneVel.Tests
{
    public class AlvetoLogReaderTests : TestFiles
    {
        [Fact]
        public void ReadsEachAddressOnceFromEveryTable()
        {
            CreateLogDb(
                "CREATE TABLE threat_log (id INTEGER PRIMARY KEY, detail TEXT)",
                "INSERT INTO threat_log (detail) VALUES ('blocked 192.0.2.10:445'), ('no address here'), ('again 192.0.2.10 and 198.51.100.20')",
                "CREATE TABLE net_log (remote TEXT, note TEXT)",
                "INSERT INTO net_log VALUES ('203.0.113.5', NULL)");
            var reader = new AlvetoLogReader();

            Assert.Equal(new[] { "192.0.2.10", "198.51.100.20", "203.0.113.5" }, reader.ReadIPsFromLogDb());
            Assert.Equal("", reader.LastError);
            Assert.Equal(4, reader.LastReadRows);
            Assert.Equal(3, reader.LastIpCount);
            Assert.True(reader.LastScanTime.HasValue);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not a database, 192.0.2.10")]
        public void MissingOrUnreadableLogDbGivesNoAddressesAndAWarning(string content)
        {
            // With null, no file is written and the missing-file branch runs; otherwise the text
            // file holds an address that must not be found, because reading the file as a database
            // fails.
            if (content != null) File.WriteAllText(LogDbPath, content);
            var reader = new AlvetoLogReader();

            Assert.Empty(reader.ReadIPsFromLogDb());
            Assert.Contains("log.db", reader.LastError);
        }
    }
}
