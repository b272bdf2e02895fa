/*
 * Manages inbound Windows Firewall block rules, one per IPv4 address, by running netsh and reading
 * its text output. Each rule is named with a fixed prefix plus the address, so the current block
 * list is rebuilt by listing every rule and matching that prefix, with no local state kept.
 * Adding, removing, counting and checking all rely on that listing. AddIPsToFirewall fetches it
 * once, then adds missing addresses one at a time, collecting counts and the last netsh error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace AlneVel
{
    public class FirewallManager
    {
        // 防火墙专用规则前缀
        private const string RULE_PREFIX = "AlvetoIPBlock_";
        
        // 正则表达式匹配IP地址
        private static readonly Regex ruleRegex = new Regex(@"AlvetoIPBlock_(\d+\.\d+\.\d+\.\d+)", RegexOptions.IgnoreCase);
        // netsh 完整路径
        private static string netshPath;

        /// <summary>
        /// Uses netsh.exe from the system folder when present; otherwise the bare name is left for
        /// process start to find on the search path.
        /// </summary>
        static FirewallManager()
        {
            string sys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
            netshPath = File.Exists(sys) ? sys : "netsh";
        }

        /// <summary>
        /// Set only by AddIPToFirewall: cleared on success, or set to netsh's trimmed output or an
        /// exception message on failure; null until the first call.
        /// </summary>
        public string LastAddError { get; private set; }

        // 获取当前防火墙中已经存在的流量封锁IP列表
        public List<string> GetExistingBlockedIPs()
        {
            List<string> blockedIPs = new List<string>();
            
            try
            {
                int exitCode;
                // Lists every rule, so the prefix filter below decides which are ours.
                string result = RunNetsh("advfirewall firewall show rule name=all", out exitCode);
                
                // 只有当命令执行成功才解析正则
                if (exitCode != 0) return blockedIPs;
                
                // The prefix may appear several times in the output, so duplicates are dropped. An
                // empty list comes back both when no rules exist and when netsh or parsing fails,
                // and callers cannot tell these apart.
                var matches = ruleRegex.Matches(result);
                foreach (Match m in matches)
                {
                    string ip = m.Groups[1].Value;
                    if (!blockedIPs.Contains(ip))
                        blockedIPs.Add(ip);
                }
            }
            catch
            {
                // 忽略获取失败的情况
            }
            
            return blockedIPs;
        }

        // 添加IP到防火墙
        public FirewallRuleAddResult AddIPsToFirewall(List<string> ips)
        {
            var result = new FirewallRuleAddResult();
            if (ips == null || ips.Count == 0)
                return result;

            // 一次性拿全现有规则，避免逐条调用 netsh
            var existing = new HashSet<string>(GetExistingBlockedIPs());

            foreach (string ip in ips)
            {
                if (string.IsNullOrWhiteSpace(ip) || !IsValidIP(ip))
                    continue;

                if (existing.Contains(ip))
                {
                    result.Existed++;
                    continue;
                }

                if (AddIPToFirewall(ip))
                {
                    result.Added++;
                    existing.Add(ip);
                }
                else
                {
                    result.Failed++;
                    result.LastFailedIPs.Add(ip);
                    // Overwritten on each failure, so it keeps only the most recent error.
                    result.LastError = LastAddError;
                }
            }
            
            return result;
        }

        // 添加单个IP到防火墙，返回是否真正添加成功
        public bool AddIPToFirewall(string ip)
        {
            // Validation happens before the address is placed in the rule name and netsh
            // arguments.
            if (string.IsNullOrWhiteSpace(ip) || !IsValidIP(ip))
                return false;

            try
            {
                string ruleName = RULE_PREFIX + ip;
                // Blocks inbound traffic from the address; the rule name is the one
                // GetExistingBlockedIPs later matches.
                string args = $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=block remoteip={ip}";
                
                int exitCode;
                string output = RunNetsh(args, out exitCode);
                
                if (exitCode == 0)
                {
                    LastAddError = "";
                    return true;
                }

                LastAddError = output.Trim();
                return false;
            }
            catch (Exception ex)
            {
                LastAddError = ex.Message;
                return false;
            }
        }

        // 从防火墙移除IP
        public bool RemoveIPFromFirewall(string ip)
        {
            if (!IsValidIP(ip))
                return false;

            try
            {
                string ruleName = RULE_PREFIX + ip;
                int exitCode;
                RunNetsh($"advfirewall firewall delete rule name=\"{ruleName}\"", out exitCode);
                return exitCode == 0;
            }
            catch
            {
                // 忽略移除失败的情况
            }
            return false;
        }

        // 移除所有本程序创建的防火墙规则
        public bool RemoveAllAlvetoRules()
        {
            try
            {
                // Returns true even if some deletions fail, because the individual results are
                // ignored.
                List<string> blockedIPs = GetExistingBlockedIPs();
                foreach (string ip in blockedIPs)
                {
                    RemoveIPFromFirewall(ip);
                }
                return true;
            }
            catch
            {
                // 忽略移除失败的情况
            }
            return false;
        }

        // 检查IP是否已经被封锁
        public bool IsIPAlreadyBlocked(string ip)
        {
            // Runs a full netsh listing on every call.
            List<string> blockedIPs = GetExistingBlockedIPs();
            return blockedIPs.Contains(ip);
        }

        // 验证IP地址的合法性
        private bool IsValidIP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;
                
            // Only the plain dotted form that ruleRegex reads back from rule names, so a rule once
            // added is found again.
            IPAddress address;
            return IPAddress.TryParse(ip, out address)
                && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && address.ToString() == ip;
        }

        // 从字符串中提取所有有效的IP地址
        public List<string> ParseIPsFromString(string content)
        {
            List<string> ips = new List<string>();
            if (string.IsNullOrEmpty(content))
                return ips;

            // Each octet is limited to 0–255. Matches are kept in first-seen order without
            // repeats, and AddIPsToFirewall still checks each one with IsValidIP.
            Regex ipRegex = new Regex(@"\b(?:(?:25[0-5]|2[0-4]\d|(?:1\d{2}|[1-9]?\d))\.){3}(?:25[0-5]|2[0-4]\d|(?:1\d{2}|[1-9]?\d))\b");
            MatchCollection matches = ipRegex.Matches(content);
            
            foreach (Match match in matches)
            {
                string ip = match.Value;
                if (!ips.Contains(ip))
                {
                    ips.Add(ip);
                }
            }
            
            return ips;
        }

        // 获取当前防火墙封锁规则数量
        public int GetFirewallRuleCount()
        {
            try
            {
                List<string> blockedIPs = GetExistingBlockedIPs();
                // Counts distinct blocked addresses parsed from rule names, not raw rule entries,
                // and gives 0 when the listing fails.
                return blockedIPs.Count;
            }
            catch
            {
                return 0;
            }
        }

        // 执行 netsh，返回合并后的输出，通过 out 返回退出码
        private static string RunNetsh(string arguments, out int exitCode)
        {
            using (var p = new Process())
            {
                p.StartInfo.FileName = netshPath;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                
                p.Start();
                
                // 必须先读流再 WaitForExit，否则管道满会死锁
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                
                exitCode = p.ExitCode;
                // Error text comes first, followed by standard output, and the combined text is
                // trimmed.
                return (error + output).Trim();
            }
        }
    }
}
