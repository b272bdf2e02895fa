/*
 * Collects every address stored anywhere in the log.db SQLite database. It lists the tables from
 * sqlite_master and passes the text of each column of each row to FirewallManager's
 * ParseIPsFromString. ReadIPsFromLogDb is the single entry point and does not let exceptions
 * escape; on failure it returns an empty list and puts a message in LastError. Every call
 * overwrites all the Last* properties, so callers should read them right after the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace AlneVel
{
    /// <summary>
    /// Reads the addresses Alveto has logged in its log.db. No schema is known, so every row of
    /// every table is read as text and the addresses are taken from it with the rule used for
    /// exported text files.
    /// </summary>
    public class AlvetoLogReader
    {
        public string LogDbPath { get; private set; }
        /// <summary>
        /// Empty after a successful call; otherwise it holds either the missing path or the
        /// exception message.
        /// </summary>
        public string LastError { get; private set; }
        public DateTime? LastScanTime { get; private set; }
        public int LastIpCount { get; private set; }
        /// <summary>
        /// Counts rows over all tables, including rows read before a failure, so it can be nonzero
        /// when the returned list is empty.
        /// </summary>
        public int LastReadRows { get; private set; }

        public AlvetoLogReader()
        {
            // log.db 与导出的文本日志在同一目录，导出日志也可能在其 exports 子目录
            LogDbPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Alveto", "Sysdiag", "log.db");
            LastError = "";
        }

        public bool IsLogDbExist()
        {
            return File.Exists(LogDbPath);
        }

        // 读取 log.db 中的所有IP，按首次出现的顺序去重
        public List<string> ReadIPsFromLogDb()
        {
            List<string> ips = new List<string>();
            int rows = 0;
            LastError = "";

            // A missing file does not throw: the method still records the scan time, zero rows and
            // zero addresses.
            if (!IsLogDbExist())
            {
                LastError = "log.db 不存在: " + LogDbPath;
            }
            else
            {
                try
                {
                    // 只读打开，Alveto 运行时一直占用该文件；不入连接池，两次扫描之间不占用它
                    string connectionString = new SqliteConnectionStringBuilder
                    {
                        DataSource = LogDbPath,
                        Mode = SqliteOpenMode.ReadOnly,
                        Pooling = false
                    }.ToString();
                    FirewallManager parser = new FirewallManager();

                    using (SqliteConnection connection = new SqliteConnection(connectionString))
                    {
                        connection.Open();
                        // Table names are collected first so the sqlite_master reader is closed
                        // before each table is queried on the same connection.
                        List<string> tables = new List<string>();
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
                            using (SqliteDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                    tables.Add(reader.GetString(0));
                            }
                        }

                        foreach (string table in tables)
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                // Doubling embedded double quotes keeps any table name a single
                                // quoted identifier, e.g. a"b becomes "a""b".
                                command.CommandText = "SELECT * FROM \"" + table.Replace("\"", "\"\"") + "\"";
                                using (SqliteDataReader reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        rows++;
                                        for (int i = 0; i < reader.FieldCount; i++)
                                        {
                                            // NULL becomes empty text and numbers become their
                                            // string form, so an INTEGER id of 1 yields "1" and no
                                            // address.
                                            string text = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i));
                                            foreach (string ip in parser.ParseIPsFromString(text))
                                            {
                                                if (!ips.Contains(ip)) ips.Add(ip);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Partial results are dropped on any failure, so callers get every address or
                    // none.
                    ips.Clear();
                    LastError = "读取 log.db 失败: " + ex.Message;
                }
            }

            // Set on both the missing-file and the exception paths, so LastScanTime marks the
            // attempt, not a success.
            LastScanTime = DateTime.Now;
            LastReadRows = rows;
            LastIpCount = ips.Count;
            return ips;
        }
    }
}
