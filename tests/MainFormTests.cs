/*
 * Drives MainForm's scan button end to end for three sources of logged addresses: log.db itself,
 * an exported text file beside it, and one in its exports subfolder. Private controls and state
 * are reached by reflection through Field.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AlneVel.Tests
{
    public class MainFormTests : TestFiles
    {
        /// <summary>
        /// GetField returns null for a renamed or missing field, so a wrong name fails the test
        /// with a NullReferenceException.
        /// </summary>
        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
        }

        [Theory]
        [InlineData(true, "")]
        [InlineData(false, "")]
        [InlineData(false, "exports")]
        public void ScanBlocksLoggedAddressesAndListsThem(bool fromLogDb, string exportFolder)
        {
            // An empty exportFolder makes Path.Combine return the log.db directory itself.
            string exportDir = Path.Combine(Path.GetDirectoryName(LogDbPath), exportFolder);
            Directory.CreateDirectory(exportDir);
            if (fromLogDb)
                CreateLogDb("CREATE TABLE log (detail TEXT)", "INSERT INTO log VALUES ('blocked 192.0.2.10'), ('blocked 198.51.100.20')");
            else
                File.WriteAllText(Path.Combine(exportDir, "export.txt"), "blocked 192.0.2.10\nblocked 198.51.100.20\n");
            // Blocking one address beforehand gives the scan one new rule and one skipped, matched
            // in the status text below.
            new FirewallManager().AddIPToFirewall("198.51.100.20");

            using (var form = new MainForm())
            {
                form.Show();
                Field<Button>(form, "btnScan").PerformClick();
                // The status text has already changed when the click returns, before the scan
                // finishes.
                Assert.Equal("正在扫描火绒日志...", Field<ToolStripStatusLabel>(form, "statusLabel").Text);
                DateTime deadline = DateTime.Now.AddSeconds(30);
                // The scan finishes after the click returns, so the loop pumps messages with
                // DoEvents until isScanRunning clears or 30 seconds pass.
                while (Field<bool>(form, "isScanRunning") && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                string status = Field<ToolStripStatusLabel>(form, "statusLabel").Text;
                Field<Button>(form, "btnScan").PerformClick();

                var found = Field<DataGridView>(form, "dgvIPs").Rows.Cast<DataGridViewRow>()
                    .Select(row => row.Cells["IP"].Value + " " + row.Cells["Status"].Value);
                // Both addresses show 已添加, including the one that already had a rule.
                Assert.Equal(new[] { "192.0.2.10 已添加", "198.51.100.20 已添加" }, found);
                var ruled = Field<DataGridView>(form, "dgvFirewallRules").Rows.Cast<DataGridViewRow>()
                    .Select(row => row.Cells["FirewallIP"].Value);
                Assert.Equal(new[] { "198.51.100.20", "192.0.2.10" }, ruled);
                Assert.Contains("自动添加规则 1 个，已存在跳过 1 个", status);
                // Reading from an export still reports the missing log.db, while a present log.db
                // gives no such warning.
                Assert.Equal(!fromLogDb, status.Contains("log.db 不存在"));
            }
        }
    }
}
