using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

// Every test shares the netsh stand-in's rules file setting and the log folder under /usr/share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneVel.Tests
{
    /// <summary>
    /// Points the netsh stand-in at a rules file of the test's own, and removes what the test
    /// wrote in the Alveto log folder.
    /// </summary>
    public abstract class TestFiles : IDisposable
    {
        protected readonly string RulesFile = Path.Combine(Path.GetTempPath(), "netsh-rules-" + Guid.NewGuid() + ".txt");
        protected readonly string LogDbPath = new AlvetoLogReader().LogDbPath;
        private readonly string alvetoDir;
        private readonly bool alvetoDirExisted;

        protected TestFiles()
        {
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", RulesFile);
            alvetoDir = Path.GetDirectoryName(Path.GetDirectoryName(LogDbPath));
            alvetoDirExisted = Directory.Exists(alvetoDir);
            Directory.CreateDirectory(Path.GetDirectoryName(LogDbPath));
        }

        protected void CreateLogDb(params string[] statements)
        {
            using (var connection = new SqliteConnection("Data Source=" + LogDbPath + ";Pooling=False"))
            {
                connection.Open();
                foreach (string sql in statements)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        public void Dispose()
        {
            File.Delete(RulesFile);
            File.Delete(LogDbPath);
            if (!alvetoDirExisted) Directory.Delete(alvetoDir, true);
        }
    }
}
