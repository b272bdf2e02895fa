/*
 * Collects IP addresses from a log database or, as a fallback, from .txt files under
 * CommonApplicationData\Alveto\Sysdiag, passes them to FirewallManager to be added as firewall
 * rules, and shows the found IPs and the currently blocked IPs in two grids. Scans run on a
 * thread-pool thread, and their results return to the UI thread through BeginInvoke, where they
 * are merged into foundIPs and both grids are rebuilt. isScanRunning is the guard shared by the
 * timer, the buttons and the background work. It is set before work is queued, and it is cleared
 * in the UI callback's finally, in the no-handle branch or after an InvalidOperationException.
 * While auto-scan is on, a timer repeats the scan at the chosen interval. Buttons add rules by
 * hand, clear rules or save a report.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

namespace AlneVel
{
    public class MainForm : Form
    {
        private DataGridView dgvIPs;
        private DataGridView dgvFirewallRules;
        private Button btnScan;
        private Button btnAddFirewall;
        private Button btnSaveLog;
        private Button btnClearFirewall;
        private Button btnRefresh;
        private Label lblTitle;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.Timer scanTimer;
        private NumericUpDown numericInterval;
        private Label lblInterval;
        private TableLayoutPanel tableLayoutPanel;

        private AlvetoLogReader logReader;
        private FirewallManager firewallManager;
        /// <summary>
        /// Holds every distinct IP seen across all scans, in first-seen order; entries are added
        /// only on the UI thread and are never removed, so a later scan can only grow it.
        /// </summary>
        private List<string> foundIPs;
        /// <summary>
        /// True while timer-driven scanning is on; only BtnScan_Click changes it.
        /// </summary>
        private bool isAutoScanOn;
        private bool isScanRunning; // prevents overlapping scans
        private bool elevationPromptShown; // elevation prompt shown this session
        /// <summary>
        /// Target file for AppendLog; it starts as firewall_ip_log.txt beside the executable, and
        /// LoadLogFile may replace it with the last export file by name.
        /// </summary>
        private string logFilePath;

        public MainForm()
        {
            InitializeComponent();
            logReader = new AlvetoLogReader();
            firewallManager = new FirewallManager();
            foundIPs = new List<string>();
            isAutoScanOn = false;
            isScanRunning = false;
            logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firewall_ip_log.txt");
        }

        /// <summary>
        /// Builds the layout in code: a four-row table with a fixed 40-pixel button strip, the
        /// found-IP and blocked-IP grids sharing the remaining height 55:35, and a 30-pixel status
        /// row. The interval box is limited to 1–60 minutes with a default of 5. Event handlers are
        /// wired here, but the timer interval is set only on Load and each time auto-scan starts.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "火绒日志 IP 防火墙自动添加工具";
            this.Size = new Size(1000, 700);
            this.MinimumSize = new Size(800, 500);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            // 主布局
            tableLayoutPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                RowStyles = {
                    new RowStyle(SizeType.Absolute, 40F),
                    new RowStyle(SizeType.Percent, 55F),
                    new RowStyle(SizeType.Percent, 35F),
                    new RowStyle(SizeType.Absolute, 30F)
                }
            };

            // 顶部按钮面板
            Panel topPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(5) };
            FlowLayoutPanel btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true
            };

            lblTitle = new Label
            {
                Text = "火绒日志 IP 防火墙工具",
                Font = new Font("Microsoft YaHei", 14, FontStyle.Bold),
                AutoSize = true
            };

            btnScan = new Button { Text = "开始扫描", Width = 100 };
            btnScan.Click += BtnScan_Click;

            btnRefresh = new Button { Text = "刷新", Width = 80 };
            btnRefresh.Click += BtnRefresh_Click;

            btnAddFirewall = new Button { Text = "添加到防火墙", Width = 120 };
            btnAddFirewall.Click += BtnAddFirewall_Click;

            btnClearFirewall = new Button { Text = "清除防火墙规则", Width = 120 };
            btnClearFirewall.Click += BtnClearFirewall_Click;

            btnSaveLog = new Button { Text = "保存日志", Width = 100 };
            btnSaveLog.Click += BtnSaveLog_Click;

            lblInterval = new Label { Text = "扫描间隔(分钟):", AutoSize = true };
            numericInterval = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 60,
                Value = 5,
                Width = 60
            };

            btnPanel.Controls.Add(lblTitle);
            btnPanel.Controls.Add(btnScan);
            btnPanel.Controls.Add(btnRefresh);
            btnPanel.Controls.Add(btnAddFirewall);
            btnPanel.Controls.Add(btnClearFirewall);
            btnPanel.Controls.Add(btnSaveLog);
            btnPanel.Controls.Add(lblInterval);
            btnPanel.Controls.Add(numericInterval);
            topPanel.Controls.Add(btnPanel);

            // IP列表面板
            Panel ipPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(5), BackColor = Color.White };
            Label ipLabel = new Label
            {
                Text = "火绒日志发现的 IP",
                Font = new Font("Microsoft YaHei", 10, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 25
            };

            dgvIPs = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                GridColor = Color.LightGray,
                RowTemplate = { Height = 25 },
                Font = new Font("Microsoft YaHei", 10),
                AllowDrop = false
            };
            dgvIPs.Columns.Add("IP", "IP地址");
            dgvIPs.Columns.Add("Status", "状态");
            dgvIPs.Columns["IP"].Width = 200;
            dgvIPs.Columns["Status"].Width = 100;

            ipPanel.Controls.Add(dgvIPs);
            ipPanel.Controls.Add(ipLabel);

            // 防火墙规则面板
            Panel fwPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(5) };
            Label fwLabel = new Label
            {
                Text = "已添加防火墙的 IP",
                Font = new Font("Microsoft YaHei", 10, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 25
            };

            dgvFirewallRules = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                GridColor = Color.LightGray,
                RowTemplate = { Height = 25 },
                Font = new Font("Microsoft YaHei", 10)
            };
            dgvFirewallRules.Columns.Add("FirewallIP", "IP 地址");
            dgvFirewallRules.Columns.Add("AddedTime", "添加时间");
            dgvFirewallRules.Columns["FirewallIP"].Width = 200;
            dgvFirewallRules.Columns["AddedTime"].Width = 200;

            fwPanel.Controls.Add(dgvFirewallRules);
            fwPanel.Controls.Add(fwLabel);

            // 状态栏
            statusStrip = new StatusStrip();
            statusLabel = new ToolStripStatusLabel { Text = "就绪" };
            statusStrip.Items.Add(statusLabel);

            // 定时器
            scanTimer = new System.Windows.Forms.Timer();
            scanTimer.Tick += ScanTimer_Tick;

            // 添加到布局
            tableLayoutPanel.Controls.Add(topPanel, 0, 0);
            tableLayoutPanel.Controls.Add(ipPanel, 0, 1);
            tableLayoutPanel.Controls.Add(fwPanel, 0, 2);
            tableLayoutPanel.Controls.Add(statusStrip, 0, 3);

            this.Controls.Add(tableLayoutPanel);

            // 窗体加载时的初始化
            this.Load += MainForm_Load;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The timer is not started here; BtnScan_Click replaces this value with the box's
            // minutes each time auto-scan begins.
            scanTimer.Interval = 5 * 60 * 1000; // 每5分钟检查一次

            // 更新状态栏
            UpdateStatusLabel();

            // 刷新防火墙规则列表
            RefreshFirewallRules();

            // 尝试加载最新的火绒日志文件
            LoadLogFile();
        }

        /// <summary>
        /// Points logFilePath at the last .txt in the exports folder; if the folder is missing,
        /// empty or unreadable, the path beside the executable stays, because any exception is
        /// swallowed.
        /// </summary>
        private void LoadLogFile()
        {
            try
            {
                string exportDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Alveto", "Sysdiag", "exports");

                if (Directory.Exists(exportDir))
                {
                    var files = Directory.GetFiles(exportDir, "*.txt");
                    if (files.Length > 0)
                    {
                        // The default string sort decides which file counts as latest, so it is
                        // the last by name and not by file time; for example, between a.txt and
                        // b.txt, b.txt is picked.
                        Array.Sort(files);
                        logFilePath = files[files.Length - 1];
                    }
                }
            }
            catch { }
        }

        private void BtnScan_Click(object sender, EventArgs e)
        {
            if (!isAutoScanOn)
            {
                isAutoScanOn = true;
                btnScan.Text = "停止扫描";
                // For example, 5 in the box gives 5 × 60 × 1000 = 300000 ms; changing the box
                // while scanning has no effect until auto-scan is stopped and started again.
                scanTimer.Interval = (int)numericInterval.Value * 60 * 1000; // 将分钟转换为毫秒
                scanTimer.Start();
                UpdateStatusLabel();
                // Scans once right away, since the timer's first Tick comes only after a full
                // interval.
                StartScan();
            }
            else
            {
                isAutoScanOn = false;
                btnScan.Text = "开始扫描";
                // Stopping the timer does not cancel a scan already queued; its result still
                // arrives and clears isScanRunning.
                scanTimer.Stop();
                UpdateStatusLabel();
            }
        }

        private void ScanTimer_Tick(object sender, EventArgs e)
        {
            // StartScan would also refuse, but this check gives a timer tick its own status text.
            if (isScanRunning)
            {
                // previous scan still running — skip this tick to avoid overlap
                UpdateStatus("上一轮扫描仍在进行中，本次定时扫描已跳过");
                return;
            }
            StartScan();
        }

        /// <summary>
        /// Single entry point for scans from the timer, the scan button and the refresh button. The
        /// flag is set here on the UI thread before the work is queued, so a second click made
        /// before the pool thread starts is refused.
        /// </summary>
        private void StartScan()
        {
            if (isScanRunning)
            {
                UpdateStatus("正在扫描中，请稍候...");
                return;
            }
            isScanRunning = true;
            UpdateStatus("正在扫描火绒日志...");

            // Run scan + firewall import on a background thread so UI stays responsive
            // The window may close between DoScanWork's handle check and its BeginInvoke, which
            // then throws; uncaught on a pool thread, that would end the process.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    DoScanWork();
                }
                catch (InvalidOperationException)
                {
                    // In this case no UI callback will run, so the flag is cleared here to let
                    // later scans start.
                    isScanRunning = false;
                }
            });
        }

        /// <summary>
        /// Runs on a pool thread and touches no controls and no foundIPs itself. Only the local
        /// list and copied counts are captured by the BeginInvoke callback, which does all UI work.
        /// </summary>
        private void DoScanWork()
        {
            List<string> resolved = new List<string>();
            // Created up front so the count reads below have an object even when an exception
            // skips AddIPsToFirewall; the null checks also cover a null return.
            FirewallRuleAddResult addResult = new FirewallRuleAddResult();
            string resultError = "";

            try
            {
                // Primary: read IPs from log.db
                resolved = logReader.ReadIPsFromLogDb();

                // Fallback: parse exported text files
                if (resolved == null || resolved.Count == 0)
                {
                    resolved = ReadIPsFromExportFile();
                }

                if (resolved == null) resolved = new List<string>();
                // A reader error is kept even when IPs were found, so it can still appear as a
                // warning in the status text.
                resultError = logReader.LastError ?? "";

                // Add firewall rules for resolved IPs
                addResult = firewallManager.AddIPsToFirewall(resolved);
            }
            catch (Exception ex)
            {
                // An exception replaces any reader error; IPs resolved before the exception are
                // still merged and shown.
                resultError = ex.Message;
            }

            string addError = addResult != null ? (addResult.LastError ?? "") : "";
            int failedCount = addResult != null ? addResult.Failed : 0;
            int addedCount = addResult != null ? addResult.Added : 0;
            int existedCount = addResult != null ? addResult.Existed : 0;

            // Without a window handle BeginInvoke cannot be used, so the else branch only clears
            // the flag and this scan's results are dropped.
            if (this.IsHandleCreated)
            {
                this.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // merge discovered ips for display
                        foreach (string ip in resolved)
                        {
                            // Keeps foundIPs free of duplicates; the check is linear, so each
                            // merge costs about found × resolved comparisons.
                            if (!foundIPs.Contains(ip))
                            {
                                foundIPs.Add(ip);
                            }
                        }

                        UpdateIPGrid();
                        RefreshFirewallRules();

                        // Status reporting
                        string msg;
                        // Counts cover all IPs gathered so far, not just this scan; for example,
                        // two scans that each find the same 3 IPs both report 3.
                        if (foundIPs.Count == 0)
                        {
                            msg = "扫描完成，未发现新的IP";
                        }
                        else
                        {
                            msg = string.Format("扫描完成，共发现 {0} 个IP", foundIPs.Count);
                            if (addedCount > 0) msg += string.Format("，自动添加规则 {0} 个", addedCount);
                            if (existedCount > 0) msg += string.Format("，已存在跳过 {0} 个", existedCount);
                            if (failedCount > 0) msg += string.Format("，添加失败 {0} 个", failedCount);
                        }

                        // A failure takes priority over a reader warning, which is then not shown.
                        if (failedCount > 0)
                        {
                            UpdateStatus(string.Format("{0}。失败原因: 添加防火墙规则需要管理员权限，请以管理员身份运行本程序。{1}",
                                msg, addError));
                            // Limits the dialog to one showing per run, even though later timer
                            // scans keep failing. While the dialog is open the flag stays set, so
                            // timer ticks during that time only report a skip.
                            if (!elevationPromptShown)
                            {
                                elevationPromptShown = true;
                                DialogResult choice = MessageBox.Show(
                                    "添加防火墙规则失败：需要管理员权限。\n是否现在以管理员身份重新启动本程序？\n\n（重新启动前请先手动点击“停止扫描”）",
                                    "需要管理员权限",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Warning);
                                if (choice == DialogResult.Yes)
                                {
                                    try
                                    {
                                        // Starts a new copy of this executable with the runas
                                        // verb, which asks Windows for elevation, and then exits
                                        // this one; if the user declines the prompt, Process.Start
                                        // throws and the empty catch keeps this instance running.
                                        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                                        psi.FileName = Application.ExecutablePath;
                                        psi.Arguments = "/relaunch";
                                        psi.UseShellExecute = true;
                                        psi.Verb = "runas";
                                        System.Diagnostics.Process.Start(psi);
                                        Application.Exit();
                                    }
                                    catch { }
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(resultError))
                        {
                            // non-critical warning (scan issue)
                            UpdateStatus(msg + "。" + resultError);
                        }
                        else
                        {
                            UpdateStatus(msg);
                        }
                    }
                    finally
                    {
                        // Clears the flag even if a dialog or a grid update throws; without this,
                        // every later scan would be refused.
                        isScanRunning = false;
                    }
                }));
            }
            else
            {
                isScanRunning = false;
            }
        }

        // Fallback path: read exported log text files
        private List<string> ReadIPsFromExportFile()
        {
            // Returns the distinct IPs from every .txt under Sysdiag, in file order and then by
            // first appearance. A missing folder makes GetFiles throw, and the outer catch then
            // returns an empty list.
            List<string> all = new List<string>();
            try
            {
                string commonAppData = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                string sysdiagDir = Path.Combine(commonAppData, "Alveto", "Sysdiag");
                // Recursive, so the files in the exports subfolder that LoadLogFile looks at are
                // read too.
                var files = Directory.GetFiles(sysdiagDir, "*.txt", SearchOption.AllDirectories);
                if (files.Length > 0)
                {
                    foreach (string file in files)
                    {
                        string content;
                        // A locked or unreadable file is skipped, so the other files are still
                        // read.
                        try
                        {
                            content = File.ReadAllText(file, System.Text.Encoding.UTF8);
                        }
                        catch
                        {
                            continue;
                        }
                        List<string> ips = firewallManager.ParseIPsFromString(content);
                        foreach (string ip in ips)
                        {
                            if (!all.Contains(ip)) all.Add(ip);
                        }
                    }
                }
            }
            catch { }
            return all;
        }

        /// <summary>
        /// The scan only queues background work, so this refresh shows the rules as they were
        /// before the scan; the scan's callback refreshes the grid again when it finishes.
        /// </summary>
        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            StartScan();
            RefreshFirewallRules();
        }

        /// <summary>
        /// Calls AddIPsToFirewall on the UI thread with the whole accumulated foundIPs, so the
        /// window does not respond until that call returns.
        /// </summary>
        private void BtnAddFirewall_Click(object sender, EventArgs e)
        {
            if (foundIPs.Count == 0)
            {
                MessageBox.Show("没有发现需要添加的IP！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult confirm = MessageBox.Show(
                string.Format("确定要将 {0} 个 IP 添加到防火墙吗？", foundIPs.Count),
                "确认添加",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm == DialogResult.No) return;

            FirewallRuleAddResult addResult = firewallManager.AddIPsToFirewall(foundIPs);

            RefreshFirewallRules();
            UpdateIPGrid();

            string resultMsg = string.Format(
                "添加完成！\n成功添加: {0} 个\n已存在跳过: {1} 个\n失败: {2} 个",
                addResult.Added, addResult.Existed, addResult.Failed);

            if (addResult.Failed > 0)
            {
                resultMsg += string.Format(
                    "\n\n可能原因: 未以管理员身份运行。\n{0}",
                    addResult.LastError);
                if (addResult.LastFailedIPs.Count > 0)
                {
                    // Lists at most the first five failed IPs; for example, 8 failures show
                    // entries 0 to 4.
                    resultMsg += string.Format("\n失败IP示例: {0}",
                        string.Join(", ", addResult.LastFailedIPs.GetRange(0, Math.Min(5, addResult.LastFailedIPs.Count))));
                }
            }

            MessageBox.Show(resultMsg, "添加结果", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // The same summary text is appended with a timestamp to logFilePath.
            AppendLog(resultMsg);
            UpdateStatus(string.Format("添加完成: 成功 {0} 个, 跳过 {1} 个, 失败 {2} 个",
                addResult.Added, addResult.Existed, addResult.Failed));
        }

        private void BtnClearFirewall_Click(object sender, EventArgs e)
        {
            DialogResult confirm = MessageBox.Show(
                "确定要清除所有火绒防火墙规则吗？",
                "确认清除",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (confirm == DialogResult.No) return;

            // The grid refresh that follows lists whatever rules remain after removal.
            firewallManager.RemoveAllAlvetoRules();
            RefreshFirewallRules();

            MessageBox.Show("所有火绒防火墙规则已清除！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            UpdateStatus("已清除所有防火墙规则");
        }

        private void BtnSaveLog_Click(object sender, EventArgs e)
        {
            // The default file name is stamped with the current time in yyyyMMdd_HHmmss form.
            SaveFileDialog saveDialog = new SaveFileDialog
            {
                Filter = "文本文件(*.txt)|*.txt|所有文件(*.*)|*.*",
                FileName = string.Format("火绒IP日志_{0}.txt", DateTime.Now.ToString("yyyyMMdd_HHmmss")),
                RestoreDirectory = true
            };

            if (saveDialog.ShowDialog() == DialogResult.OK)
            {
                SaveLogFile(saveDialog.FileName);
            }
        }

        /// <summary>
        /// Overwrites the chosen file with a UTF-8 report: the accumulated found IPs, then the
        /// result of a fresh GetExistingBlockedIPs query, then totals for both. Any exception,
        /// whether from opening the file or from the firewall query, ends in an error box and a
        /// failure status.
        /// </summary>
        private void SaveLogFile(string filePath)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine("========================================");
                    writer.WriteLine("    火绒日志 IP 防火墙添加记录");
                    writer.WriteLine(string.Format("    生成时间: {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                    writer.WriteLine("========================================");
                    writer.WriteLine();
                    writer.WriteLine("【发现的IP】");
                    writer.WriteLine("--------------------------------------------------");

                    foreach (string ip in foundIPs)
                    {
                        writer.WriteLine("  {0}", ip);
                    }

                    writer.WriteLine();
                    writer.WriteLine("【防火墙规则】");
                    writer.WriteLine("--------------------------------------------------");

                    List<string> firewallIPs = firewallManager.GetExistingBlockedIPs();
                    foreach (string ip in firewallIPs)
                    {
                        writer.WriteLine("  {0}", ip);
                    }

                    writer.WriteLine();
                    writer.WriteLine("========================================");
                    writer.WriteLine(string.Format("总计: 发现 {0} 个IP, 防火墙 {1} 条规则", foundIPs.Count, firewallIPs.Count));
                    writer.WriteLine("========================================");
                }

                MessageBox.Show("日志已保存至:\n" + filePath, "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateStatus("日志已保存: " + filePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存日志时出错: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateStatus("保存失败");
            }
        }

        /// <summary>
        /// Appends a timestamped entry followed by a blank line; write errors are swallowed so a
        /// logging failure cannot interrupt the manual add flow, which is its only caller.
        /// </summary>
        private void AppendLog(string text)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(logFilePath, true, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), text));
                    writer.WriteLine();
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the lower grid from a fresh GetExistingBlockedIPs call. Every row's time column
        /// gets the moment of this refresh, so the shown times change on each refresh.
        /// </summary>
        private void RefreshFirewallRules()
        {
            dgvFirewallRules.Rows.Clear();
            List<string> firewallIPs = firewallManager.GetExistingBlockedIPs();
            foreach (string ip in firewallIPs)
            {
                int index = dgvFirewallRules.Rows.Add();
                dgvFirewallRules.Rows[index].Cells["FirewallIP"].Value = ip;
                dgvFirewallRules.Rows[index].Cells["AddedTime"].Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>
        /// Colours each found IP green if it is in the current blocked list and yellow otherwise.
        /// The list is loaded into a HashSet once, so each lookup takes constant time, and when
        /// nothing has been found the method returns before querying the firewall.
        /// </summary>
        private void UpdateIPGrid()
        {
            dgvIPs.Rows.Clear();
            if (foundIPs.Count == 0) return;
            HashSet<string> existing = new HashSet<string>(firewallManager.GetExistingBlockedIPs());

            foreach (string ip in foundIPs)
            {
                string status = existing.Contains(ip) ? "已添加" : "未添加";
                int index = dgvIPs.Rows.Add();
                dgvIPs.Rows[index].Cells["IP"].Value = ip;
                dgvIPs.Rows[index].Cells["Status"].Value = status;

                if (status == "已添加")
                {
                    dgvIPs.Rows[index].DefaultCellStyle.BackColor = Color.LightGreen;
                }
                else
                {
                    dgvIPs.Rows[index].DefaultCellStyle.BackColor = Color.LightYellow;
                }
            }
        }

        /// <summary>
        /// Sets the control directly, so it must run on the UI thread; DoScanWork calls it only
        /// inside its BeginInvoke callback.
        /// </summary>
        private void UpdateStatus(string message)
        {
            statusLabel.Text = message;
        }

        /// <summary>
        /// Builds the fuller status line from logReader state. It is called on load and when
        /// auto-scan is toggled, and later scan results overwrite it through UpdateStatus.
        /// </summary>
        private void UpdateStatusLabel()
        {
            string status = string.Format("就绪 | 日志路径: {0} | 扫描间隔: {1} 分钟",
                logReader.LogDbPath, numericInterval.Value);

            // 显示log.db状态
            if (!logReader.IsLogDbExist())
            {
                status += " | 警告: log.db 不存在";
            }

            if (logReader.LastScanTime.HasValue)
            {
                status += string.Format(" | 最近扫描: {0} 个IP / {1} 行日志",
                    logReader.LastIpCount, logReader.LastReadRows);
            }

            statusLabel.Text = status;
        }
    }
}
