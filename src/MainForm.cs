using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Collections.Generic;

public class MainForm : Form
{
    static readonly Color CBg = Color.FromArgb(245, 246, 248);
    static readonly Color CCard = Color.White;
    static readonly Color CBorder = Color.FromArgb(229, 231, 235);
    static readonly Color CPrimary = Color.FromArgb(37, 99, 235);
    static readonly Color CPrimaryHover = Color.FromArgb(29, 78, 216);
    static readonly Color CText = Color.FromArgb(31, 41, 55);
    static readonly Color CMuted = Color.FromArgb(107, 114, 128);
    static readonly Color CGreen = Color.FromArgb(22, 163, 74);
    static readonly Color CRed = Color.FromArgb(220, 38, 38);
    static readonly Color CLogBg = Color.FromArgb(250, 250, 252);

    static readonly int[] EmulatorPorts = new int[] {
        16384, 16416, 16448, 16480, 7555, 5555, 5557, 5559, 5561, 5565,
        62001, 62025, 21503, 58526
    };

    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr hWnd, int x, int y, int cx, int cy, bool repaint);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetProcessDPIAware();

    Panel header;
    Label lblSummary;
    CleanButton btnRefresh, btnScanEmu;

    FlatCard cardFleet;
    FlowLayoutPanel flpDevices;
    CheckBox chkSelectAll;
    CleanButton btnStartAll, btnStopAll;

    FlatCard cardSettings;
    Label lblSettingsTitle;
    LinkLabel lnkApplyAll;
    CheckBox chkModeFree, chkModeLossless, chkAutoEnter, chkBuiltinPreview;
    ModernStepper stpTargetDays, stpInterval;

    FlatCard cardPreview;
    ComboBox cmbPreviewDevice;
    CleanButton btnTogglePreview, btnKeyBack, btnKeyHome, btnKeyPause;
    Label lblPreviewHint;
    PictureBox picPhone;

    FlatCard cardLog;
    CleanButton btnLogAll, btnLogCurrent, btnLogClear;
    RichTextBox rtbLog;

    Dictionary<string, DeviceWorker> workers = new Dictionary<string, DeviceWorker>();
    Dictionary<string, DeviceCard> cards = new Dictionary<string, DeviceCard>();
    List<string> deviceOrder = new List<string>();

    readonly object workersLock = new object();
    readonly object scrcpyLock = new object();
    readonly object logFileLock = new object();
    volatile string selectedSerial = null;
    bool loadingDeviceConfig = false;
    volatile bool appQuit = false;
    bool previewPaused = false;
    bool syncingCombo = false;

    Process scrcpyProc = null;
    IntPtr scrcpyHwnd = IntPtr.Zero;
    volatile bool scrcpyOn = false;
    string scrcpySerial = null;
    long scrcpyRetryAt = 0;

    string adbPath = "";
    string packageName = "com.luna.music";
    int maxIdleRounds = 10;
    DeviceConfig defaultConfig = new DeviceConfig();

    Thread previewThread, watchThread, keepThread;

    bool filterLogBySelected = false;
    readonly object logMemLock = new object();
    List<LogEntry> logHistory = new List<LogEntry>();

    public MainForm()
    {
        this.Text = "汽水音乐免费领取助手 v2.1";
        this.ClientSize = new System.Drawing.Size(1240, 740);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.BackColor = CBg;
        this.Font = new System.Drawing.Font("Microsoft YaHei", 9f);
        this.DoubleBuffered = true;
        try { this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        this.FormClosing += new FormClosingEventHandler(this.OnClosing);
        LoadConfig();
        BuildUi();
        adbPath = ResolveAdb();
        LogSystem("程序已启动，支持多台真机与本地模拟器并行免费领取。");
        watchThread = new Thread(WatchDevicesLoop); watchThread.IsBackground = true; watchThread.Start();
        previewThread = new Thread(PreviewLoop); previewThread.IsBackground = true; previewThread.Start();
        keepThread = new Thread(KeepAliveLoop); keepThread.IsBackground = true; keepThread.Start();
    }

    void BuildUi()
    {
        header = new System.Windows.Forms.Panel();
        header.SetBounds(0, 0, 1240, 52);
        header.BackColor = CCard;
        header.Paint += delegate (object s, PaintEventArgs e) {
            using (Pen pen = new Pen(CBorder, 1)) { e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1); }
        };
        this.Controls.Add(header);

        var hp = new PictureBox(); hp.SetBounds(18, 12, 28, 28); hp.SizeMode = PictureBoxSizeMode.Zoom; hp.BackColor = Color.Transparent;
        try {
            string iconPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "assets", "app_icon.png");
            if (File.Exists(iconPath)) hp.Image = Image.FromFile(iconPath);
            else if (this.Icon != null) hp.Image = this.Icon.ToBitmap();
        } catch { }
        header.Controls.Add(hp);

        var tit = new Label(); tit.Text = "汽水音乐免费领取助手"; tit.Font = new System.Drawing.Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
        tit.ForeColor = CText; tit.SetBounds(54, 13, 210, 26); header.Controls.Add(tit);

        lblSummary = new Label(); lblSummary.Text = "在线 0 台  ·  运行中 0 台  ·  累计成功 0 次"; lblSummary.ForeColor = CMuted; lblSummary.SetBounds(274, 17, 520, 20);
        header.Controls.Add(lblSummary);

        btnRefresh = new CleanButton(); btnRefresh.Text = "刷新设备"; btnRefresh.SetBounds(1030, 11, 88, 30);
        btnRefresh.Click += new EventHandler(OnRefresh); header.Controls.Add(btnRefresh);

        btnScanEmu = new CleanButton(); btnScanEmu.Text = "扫描模拟器"; btnScanEmu.SetBounds(1126, 11, 96, 30);
        btnScanEmu.Click += new EventHandler(OnScanEmulators); header.Controls.Add(btnScanEmu);

        cardFleet = new FlatCard(); cardFleet.SetBounds(16, 66, 364, 658); this.Controls.Add(cardFleet);
        var lf = new Label(); lf.Text = "设备列表"; lf.Font = new System.Drawing.Font("Microsoft YaHei", 10f, FontStyle.Bold); lf.ForeColor = CText; lf.SetBounds(16, 14, 160, 22);
        cardFleet.Controls.Add(lf);
        chkSelectAll = new CheckBox(); chkSelectAll.Text = "全选"; chkSelectAll.ForeColor = CMuted; chkSelectAll.Checked = true; chkSelectAll.SetBounds(296, 13, 56, 22);
        chkSelectAll.CheckedChanged += new EventHandler(OnSelectAllChanged); cardFleet.Controls.Add(chkSelectAll);
        flpDevices = new FlowLayoutPanel(); flpDevices.SetBounds(14, 44, 340, 548); flpDevices.FlowDirection = FlowDirection.TopDown;
        flpDevices.WrapContents = false; flpDevices.AutoScroll = true; flpDevices.BackColor = Color.White; cardFleet.Controls.Add(flpDevices);

        btnStartAll = new CleanButton(); btnStartAll.Text = "全部开始"; btnStartAll.SetBounds(16, 604, 198, 38);
        btnStartAll.BgColor = CPrimary; btnStartAll.HoverColor = CPrimaryHover; btnStartAll.FgColor = Color.White; btnStartAll.BorderColor = Color.Transparent;
        btnStartAll.Font = new System.Drawing.Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
        btnStartAll.Click += new EventHandler(OnStartAll); cardFleet.Controls.Add(btnStartAll);
        btnStopAll = new CleanButton(); btnStopAll.Text = "全部停止"; btnStopAll.SetBounds(224, 604, 124, 38);
        btnStopAll.BgColor = Color.White; btnStopAll.HoverColor = Color.FromArgb(254, 242, 242); btnStopAll.FgColor = CRed; btnStopAll.BorderColor = Color.FromArgb(252, 165, 165);
        btnStopAll.Enabled = false; btnStopAll.Click += new EventHandler(OnStopAll); cardFleet.Controls.Add(btnStopAll);

        cardSettings = new FlatCard(); cardSettings.SetBounds(394, 66, 830, 92); this.Controls.Add(cardSettings);
        lblSettingsTitle = new Label(); lblSettingsTitle.Text = "当前设备参数：未选择设备"; lblSettingsTitle.Font = new System.Drawing.Font("Microsoft YaHei", 9.5f, FontStyle.Bold); lblSettingsTitle.ForeColor = CText;
        lblSettingsTitle.SetBounds(16, 12, 560, 22); cardSettings.Controls.Add(lblSettingsTitle);
        lnkApplyAll = new LinkLabel(); lnkApplyAll.Text = "将参数应用到全部设备"; lnkApplyAll.LinkColor = CPrimary; lnkApplyAll.ActiveLinkColor = CPrimaryHover; lnkApplyAll.LinkBehavior = LinkBehavior.HoverUnderline;
        lnkApplyAll.TextAlign = ContentAlignment.MiddleRight; lnkApplyAll.SetBounds(664, 12, 150, 22);
        lnkApplyAll.Click += new EventHandler(OnApplyConfigToAll); cardSettings.Controls.Add(lnkApplyAll);

        chkModeFree = new CheckBox(); chkModeFree.Text = "免费听时长"; chkModeFree.ForeColor = CText; chkModeFree.Checked = defaultConfig.EnableFreeListen; chkModeFree.SetBounds(16, 48, 96, 24);
        chkModeFree.CheckedChanged += new EventHandler(OnModeCheckChanged); cardSettings.Controls.Add(chkModeFree);
        chkModeLossless = new CheckBox(); chkModeLossless.Text = "无损音质"; chkModeLossless.ForeColor = CText; chkModeLossless.Checked = defaultConfig.EnableLossless; chkModeLossless.SetBounds(118, 48, 86, 24);
        chkModeLossless.CheckedChanged += new EventHandler(OnModeCheckChanged); cardSettings.Controls.Add(chkModeLossless);
        var lbl1 = new Label(); lbl1.Text = "目标天数"; lbl1.ForeColor = CMuted; lbl1.SetBounds(216, 50, 60, 22); cardSettings.Controls.Add(lbl1);
        stpTargetDays = new ModernStepper(); stpTargetDays.SetBounds(278, 46, 108, 28); stpTargetDays.Minimum = 0; stpTargetDays.Maximum = 365;
        stpTargetDays.Suffix = " 天"; stpTargetDays.ZeroLabel = "不限"; stpTargetDays.SetValueSilent(defaultConfig.TargetDays);
        stpTargetDays.ValueChanged += new EventHandler(OnSelectedConfigControlChanged); cardSettings.Controls.Add(stpTargetDays);
        var lbl2 = new Label(); lbl2.Text = "轮间隔"; lbl2.ForeColor = CMuted; lbl2.SetBounds(404, 50, 48, 22); cardSettings.Controls.Add(lbl2);
        stpInterval = new ModernStepper(); stpInterval.SetBounds(454, 46, 102, 28); stpInterval.Minimum = 1; stpInterval.Maximum = 300;
        stpInterval.Suffix = " 秒"; stpInterval.SetValueSilent(defaultConfig.IntervalSec);
        stpInterval.ValueChanged += new EventHandler(OnSelectedConfigControlChanged); cardSettings.Controls.Add(stpInterval);
        chkAutoEnter = new CheckBox(); chkAutoEnter.Text = "自动进广告"; chkAutoEnter.ForeColor = CText; chkAutoEnter.Checked = true; chkAutoEnter.SetBounds(576, 48, 96, 24);
        chkAutoEnter.CheckedChanged += new EventHandler(OnSelectedConfigControlChanged); cardSettings.Controls.Add(chkAutoEnter);
        chkBuiltinPreview = new CheckBox(); chkBuiltinPreview.Text = "内置画面(备选)"; chkBuiltinPreview.ForeColor = CMuted; chkBuiltinPreview.Checked = false; chkBuiltinPreview.SetBounds(680, 48, 134, 24);
        chkBuiltinPreview.CheckedChanged += new EventHandler(OnSelectedConfigControlChanged); cardSettings.Controls.Add(chkBuiltinPreview);

        cardPreview = new FlatCard(); cardPreview.SetBounds(394, 170, 356, 554); this.Controls.Add(cardPreview);
        var lp = new Label(); lp.Text = "画面"; lp.Font = new System.Drawing.Font("Microsoft YaHei", 9.5f, FontStyle.Bold); lp.ForeColor = CText; lp.SetBounds(14, 14, 38, 22);
        cardPreview.Controls.Add(lp);
        cmbPreviewDevice = new ComboBox(); cmbPreviewDevice.DropDownStyle = ComboBoxStyle.DropDownList; cmbPreviewDevice.SetBounds(54, 12, 206, 25);
        cmbPreviewDevice.SelectedIndexChanged += new EventHandler(OnPreviewDropdownChanged); cardPreview.Controls.Add(cmbPreviewDevice);
        btnTogglePreview = new CleanButton(); btnTogglePreview.Text = "暂停投屏"; btnTogglePreview.SetBounds(268, 11, 74, 26);
        btnTogglePreview.Click += new EventHandler(OnTogglePreview); cardPreview.Controls.Add(btnTogglePreview);
        lblPreviewHint = new Label(); lblPreviewHint.Text = "仅显示当前选中设备画面（点画面 = 点设备）"; lblPreviewHint.ForeColor = CMuted;
        lblPreviewHint.Font = new System.Drawing.Font("Microsoft YaHei", 8f); lblPreviewHint.SetBounds(14, 42, 328, 18); cardPreview.Controls.Add(lblPreviewHint);
        picPhone = new PictureBox(); picPhone.SetBounds(14, 64, 328, 440); picPhone.BackColor = Color.FromArgb(24, 28, 36);
        picPhone.SizeMode = PictureBoxSizeMode.Zoom; picPhone.Cursor = Cursors.Hand;
        picPhone.MouseClick += new MouseEventHandler(OnPhoneClick); cardPreview.Controls.Add(picPhone);
        btnKeyBack = new CleanButton(); btnKeyBack.Text = "返回"; btnKeyBack.SetBounds(14, 514, 102, 28);
        btnKeyBack.Click += delegate { var w = GetSelectedWorker(); if (w != null) w.SendBack(); };
        cardPreview.Controls.Add(btnKeyBack);
        btnKeyHome = new CleanButton(); btnKeyHome.Text = "主屏"; btnKeyHome.SetBounds(126, 514, 102, 28);
        btnKeyHome.Click += delegate { var w = GetSelectedWorker(); if (w != null) w.SendHome(); };
        cardPreview.Controls.Add(btnKeyHome);
        btnKeyPause = new CleanButton(); btnKeyPause.Text = "暂停音乐"; btnKeyPause.SetBounds(238, 514, 104, 28);
        btnKeyPause.Click += delegate { var w = GetSelectedWorker(); if (w != null) w.SendMediaPause(); };
        cardPreview.Controls.Add(btnKeyPause);

        cardLog = new FlatCard(); cardLog.SetBounds(762, 170, 462, 554); this.Controls.Add(cardLog);
        var ll = new Label(); ll.Text = "运行日志"; ll.Font = new System.Drawing.Font("Microsoft YaHei", 9.5f, FontStyle.Bold); ll.ForeColor = CText; ll.SetBounds(16, 14, 80, 22);
        cardLog.Controls.Add(ll);
        btnLogAll = new CleanButton(); btnLogAll.Text = "全部设备"; btnLogAll.SetBounds(220, 11, 74, 26);
        btnLogAll.Click += delegate { filterLogBySelected = false; UpdateLogFilterUi(); RebuildLogText(); }; cardLog.Controls.Add(btnLogAll);
        btnLogCurrent = new CleanButton(); btnLogCurrent.Text = "当前设备"; btnLogCurrent.SetBounds(300, 11, 74, 26);
        btnLogCurrent.Click += delegate { filterLogBySelected = true; UpdateLogFilterUi(); RebuildLogText(); }; cardLog.Controls.Add(btnLogCurrent);
        btnLogClear = new CleanButton(); btnLogClear.Text = "清空"; btnLogClear.SetBounds(386, 11, 60, 26);
        btnLogClear.Click += delegate { lock (logMemLock) { logHistory.Clear(); } rtbLog.Clear(); }; cardLog.Controls.Add(btnLogClear);
        rtbLog = new RichTextBox(); rtbLog.SetBounds(14, 48, 434, 492); rtbLog.BackColor = CLogBg; rtbLog.ForeColor = CText;
        rtbLog.BorderStyle = BorderStyle.FixedSingle; rtbLog.ReadOnly = true; rtbLog.Font = new System.Drawing.Font("Consolas", 8.8f); rtbLog.WordWrap = true;
        cardLog.Controls.Add(rtbLog);
        UpdateLogFilterUi();
    }

    void UpdateLogFilterUi()
    {
        btnLogAll.BgColor = !filterLogBySelected ? CPrimary : Color.White;
        btnLogAll.HoverColor = !filterLogBySelected ? CPrimaryHover : Color.FromArgb(243, 244, 246);
        btnLogAll.FgColor = !filterLogBySelected ? Color.White : CText;
        btnLogAll.BorderColor = !filterLogBySelected ? Color.Transparent : CBorder;
        btnLogCurrent.BgColor = filterLogBySelected ? CPrimary : Color.White;
        btnLogCurrent.HoverColor = filterLogBySelected ? CPrimaryHover : Color.FromArgb(243, 244, 246);
        btnLogCurrent.FgColor = filterLogBySelected ? Color.White : CText;
        btnLogCurrent.BorderColor = filterLogBySelected ? Color.Transparent : CBorder;
        btnLogAll.Invalidate(); btnLogCurrent.Invalidate();
    }

    DeviceWorker GetSelectedWorker()
    {
        lock (workersLock)
        {
            if (!string.IsNullOrEmpty(selectedSerial) && workers.ContainsKey(selectedSerial)) return workers[selectedSerial];
        }
        return null;
    }

    void LoadSelectedDeviceConfigToUi()
    {
        var w = GetSelectedWorker();
        loadingDeviceConfig = true;
        try
        {
            if (w == null)
            {
                lblSettingsTitle.Text = "当前设备参数：未选择设备";
                chkModeFree.Checked = defaultConfig.EnableFreeListen;
                chkModeLossless.Checked = defaultConfig.EnableLossless;
                stpTargetDays.SetValueSilent(defaultConfig.TargetDays);
                stpInterval.SetValueSilent(defaultConfig.IntervalSec);
                chkAutoEnter.Checked = defaultConfig.AutoEnter;
                chkBuiltinPreview.Checked = defaultConfig.UseBuiltinPreview;
            }
            else
            {
                string kind = w.IsEmulator ? "模拟器" : "真机";
                lblSettingsTitle.Text = "当前设备参数：" + w.ModelName + " (" + kind + " · " + w.Serial + ")";
                chkModeFree.Checked = w.Config.EnableFreeListen;
                chkModeLossless.Checked = w.Config.EnableLossless;
                stpTargetDays.SetValueSilent(w.Config.TargetDays);
                stpInterval.SetValueSilent(w.Config.IntervalSec);
                chkAutoEnter.Checked = w.Config.AutoEnter;
                chkBuiltinPreview.Checked = w.Config.UseBuiltinPreview;
            }
        }
        finally { loadingDeviceConfig = false; }
    }

    void OnModeCheckChanged(object sender, EventArgs e)
    {
        if (loadingDeviceConfig) return;
        if (!chkModeFree.Checked && !chkModeLossless.Checked)
        {
            var b = sender as CheckBox;
            if (b != null) { loadingDeviceConfig = true; b.Checked = true; loadingDeviceConfig = false; }
        }
        else
        {
            var w = GetSelectedWorker();
            if (w != null) { w.Config.EnableFreeListen = chkModeFree.Checked; w.Config.EnableLossless = chkModeLossless.Checked; RefreshUiSummary(); }
            else { defaultConfig.EnableFreeListen = chkModeFree.Checked; defaultConfig.EnableLossless = chkModeLossless.Checked; }
        }
    }

    void OnSelectedConfigControlChanged(object sender, EventArgs e)
    {
        if (loadingDeviceConfig) return;
        var w = GetSelectedWorker();
        if (w != null)
        {
            w.Config.TargetDays = stpTargetDays.Value;
            w.Config.IntervalSec = stpInterval.Value;
            w.Config.AutoEnter = chkAutoEnter.Checked;
            w.Config.UseBuiltinPreview = chkBuiltinPreview.Checked;
            RefreshUiSummary();
        }
        else
        {
            defaultConfig.TargetDays = stpTargetDays.Value;
            defaultConfig.IntervalSec = stpInterval.Value;
            defaultConfig.AutoEnter = chkAutoEnter.Checked;
            defaultConfig.UseBuiltinPreview = chkBuiltinPreview.Checked;
        }
        SaveConfig();
    }

    void OnApplyConfigToAll(object sender, EventArgs e)
    {
        var w = GetSelectedWorker();
        var src = w != null ? w.Config : defaultConfig;
        defaultConfig = src.Clone();
        int cnt = 0;
        lock (workersLock)
        {
            foreach (var kv in workers)
            {
                kv.Value.Config = src.Clone();
                cnt++;
            }
        }
        SaveConfig();
        RefreshUiSummary();
        LogSystem("已将当前参数同步应用到全部 " + cnt + " 台设备。");
    }

    void OnSelectAllChanged(object sender, EventArgs e)
    {
        bool b = chkSelectAll.Checked;
        lock (workersLock)
        {
            foreach (var kv in workers) kv.Value.SelectedForBatch = b;
            foreach (var kv in cards) kv.Value.Invalidate();
        }
    }

    void LogSystem(string msg) { OnDeviceLog("", "系统", msg); }

    void OnDeviceLog(string serial, string shortName, string msg)
    {
        string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] [" + shortName + "] " + msg + "\r\n";
        try { lock (logFileLock) { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run.log"), line, Encoding.UTF8); } } catch { }

        var color = Color.FromArgb(51, 65, 85);
        if (msg.Contains("成功") || msg.Contains("达标") || msg.Contains("正常退出")) color = CGreen;
        else if (msg.Contains("失败") || msg.Contains("超时") || msg.Contains("异常") || msg.Contains("断开")) color = CRed;
        else if (msg.Contains("弹窗") || msg.Contains("直播间") || msg.Contains("跳出") || msg.Contains("脱困")) color = Color.FromArgb(180, 83, 9);

        var entry = new LogEntry { Serial = serial, Text = line, Color = color };
        lock (logMemLock) { logHistory.Add(entry); if (logHistory.Count > 500) logHistory.RemoveRange(0, 100); }

        try
        {
            if (rtbLog.IsDisposed) return;
            if (rtbLog.InvokeRequired) { Action act = delegate { AppendLogEntry(entry); }; rtbLog.BeginInvoke(act); }
            else AppendLogEntry(entry);
        }
        catch { }
    }

    void AppendLogEntry(LogEntry entry)
    {
        if (rtbLog.IsDisposed) return;
        if (filterLogBySelected && !string.IsNullOrEmpty(entry.Serial) && entry.Serial != selectedSerial) return;
        if (rtbLog.TextLength > 60000) rtbLog.Clear();
        rtbLog.SelectionStart = rtbLog.TextLength; rtbLog.SelectionLength = 0; rtbLog.SelectionColor = entry.Color;
        rtbLog.AppendText(entry.Text); rtbLog.SelectionStart = rtbLog.TextLength; rtbLog.ScrollToCaret();
    }

    void RebuildLogText()
    {
        if (rtbLog.IsDisposed) return;
        rtbLog.Clear();
        List<LogEntry> copy;
        lock (logMemLock) { copy = new List<LogEntry>(logHistory); }
        foreach (var e in copy) AppendLogEntry(e);
    }

    string ResolveAdb()
    {
        string dir = Path.GetDirectoryName(Application.ExecutablePath);
        string[] c = {
            Path.Combine(dir, "adb.exe"),
            Path.Combine(dir, "scrcpy", "adb.exe"),
            Path.Combine(dir, "platform-tools", "adb.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android\\Sdk\\platform-tools\\adb.exe"),
            "C:\\Program Files\\Netease\\MuMu\\nx_main\\adb.exe",
            "C:\\Program Files\\Netease\\MuMuPlayer-12.0\\shell\\adb.exe"
        };
        foreach (var p in c) { if (File.Exists(p)) return p; }
        return "adb";
    }

    string RunAdb(string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(adbPath, args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                if (p == null) return "";
                string outBuf = "";
                Thread to = new Thread(delegate () { try { outBuf = p.StandardOutput.ReadToEnd(); } catch { } });
                Thread te = new Thread(delegate () { try { p.StandardError.ReadToEnd(); } catch { } });
                to.IsBackground = true; te.IsBackground = true; to.Start(); te.Start();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                to.Join(500); te.Join(500);
                return outBuf == null ? "" : outBuf;
            }
        }
        catch { return ""; }
    }

    List<string> GetAllOnlineDevices()
    {
        List<string> list = new List<string>();
        foreach (var ln in RunAdb("devices", 8000).Replace("\r", "").Split('\n'))
        {
            string t = ln.Trim();
            if (t == "" || t.StartsWith("List of devices")) continue;
            if (!t.EndsWith("\tdevice") && !t.EndsWith(" device")) continue;
            string[] p = t.Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length >= 1 && !list.Contains(p[0])) list.Add(p[0]);
        }
        List<string> filter = new List<string>();
        foreach (var d in list)
        {
            if (d.StartsWith("127.0.0.1:"))
            {
                int port = 0;
                if (int.TryParse(d.Substring(10), out port) && port % 2 == 1)
                {
                    string pair = "emulator-" + (port - 1);
                    if (list.Contains(pair)) continue;
                }
            }
            filter.Add(d);
        }
        return filter;
    }

    int ScanLocalEmulatorsInternal()
    {
        List<string> online = GetAllOnlineDevices();
        int added = 0;
        foreach (var port in EmulatorPorts)
        {
            if (appQuit) break;
            if (port % 2 == 1 && online.Contains("emulator-" + (port - 1))) continue;
            string addr = "127.0.0.1:" + port;
            if (online.Contains(addr)) continue;
            if (IsLocalPortOpen(port, 80))
            {
                string r = RunAdb("connect " + addr, 3000);
                if (r.IndexOf("connected", StringComparison.OrdinalIgnoreCase) >= 0)
                { added++; online.Add(addr); LogSystem("发现本地模拟器并已连接：" + addr); }
            }
        }
        return added;
    }

    static bool IsLocalPortOpen(int port, int timeoutMs)
    {
        try
        {
            using (TcpClient s = new TcpClient())
            {
                IAsyncResult ar = s.BeginConnect("127.0.0.1", port, null, null);
                if (ar.AsyncWaitHandle.WaitOne(timeoutMs, false) && s.Connected)
                { s.EndConnect(ar); return true; }
            }
        }
        catch { }
        return false;
    }

    void SyncDevicesList(List<string> online)
    {
        bool changed = false;
        lock (workersLock)
        {
            foreach (var dev in online)
            {
                if (!workers.ContainsKey(dev))
                {
                    var w = new DeviceWorker(dev, adbPath, packageName, maxIdleRounds, defaultConfig, OnDeviceLog, RefreshUiSummary);
                    workers[dev] = w; deviceOrder.Add(dev); changed = true;
                    LogSystem("发现在线设备：" + (w.IsEmulator ? "[模拟器] " : "[真机] ") + dev);
                }
            }
            List<string> gone = new List<string>();
            foreach (var k in deviceOrder) if (!online.Contains(k) && !workers[k].IsRunning) gone.Add(k);
            foreach (var d in gone) { workers.Remove(d); deviceOrder.Remove(d); changed = true; LogSystem("设备已断开：" + d); }
            if (string.IsNullOrEmpty(selectedSerial) || !workers.ContainsKey(selectedSerial)) selectedSerial = deviceOrder.Count > 0 ? deviceOrder[0] : null;
        }
        if (changed) RebuildDeviceCardsAndCombo();
        RefreshUiSummary();
    }

    void RebuildDeviceCardsAndCombo()
    {
        try
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired) { this.BeginInvoke((Action)RebuildDeviceCardsAndCombo); return; }
            flpDevices.SuspendLayout();
            foreach (var c in cards.Values) c.Dispose();
            flpDevices.Controls.Clear(); cards.Clear();
            syncingCombo = true; cmbPreviewDevice.Items.Clear();
            int sel = -1;
            lock (workersLock)
            {
                for (int i = 0; i < deviceOrder.Count; i++)
                {
                    string s = deviceOrder[i];
                    var w = workers[s];
                    var card = new DeviceCard(w);
                    card.IsSelected = (s == selectedSerial);
                    card.CardSelected += OnCardSelected;
                    card.ToggleRunClicked += OnCardToggleRun;
                    cards[s] = card;
                    flpDevices.Controls.Add(card);
                    cmbPreviewDevice.Items.Add(w.GetDisplayTitle());
                    if (s == selectedSerial) sel = i;
                }
            }
            if (sel >= 0 && sel < cmbPreviewDevice.Items.Count) cmbPreviewDevice.SelectedIndex = sel;
            syncingCombo = false;
            flpDevices.ResumeLayout();
            LoadSelectedDeviceConfigToUi();
        }
        catch { }
    }

    void OnCardSelected(DeviceWorker w) { SelectDevice(w.Serial); }

    void OnPreviewDropdownChanged(object sender, EventArgs e)
    {
        if (syncingCombo || cmbPreviewDevice.SelectedIndex < 0) return;
        string target = null;
        lock (workersLock) { if (cmbPreviewDevice.SelectedIndex < deviceOrder.Count) target = deviceOrder[cmbPreviewDevice.SelectedIndex]; }
        if (!string.IsNullOrEmpty(target)) SelectDevice(target);
    }

    void SelectDevice(string serial)
    {
        if (string.IsNullOrEmpty(serial) || serial == selectedSerial) return;
        selectedSerial = serial;
        lock (workersLock)
        {
            for (int i = 0; i < deviceOrder.Count; i++)
            {
                var s = deviceOrder[i];
                if (cards.ContainsKey(s)) { cards[s].IsSelected = (s == selectedSerial); cards[s].Invalidate(); }
                if (s == selectedSerial)
                {
                    syncingCombo = true;
                    if (i < cmbPreviewDevice.Items.Count) cmbPreviewDevice.SelectedIndex = i;
                    syncingCombo = false;
                }
            }
        }
        LoadSelectedDeviceConfigToUi();
        if (filterLogBySelected) RebuildLogText();
        if (!previewPaused) new Thread(delegate () { StopScrcpy(); scrcpyRetryAt = 0; StartScrcpy(serial); }) { IsBackground = true }.Start();
    }

    void OnCardToggleRun(DeviceWorker w) { if (w.IsRunning) w.Stop(); else w.Start(); RefreshUiSummary(); }

    void RefreshUiSummary()
    {
        try
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired) { this.BeginInvoke((Action)RefreshUiSummary); return; }
            int online = 0, running = 0, totalSuccess = 0, errors = 0;
            lock (workersLock)
            {
                online = deviceOrder.Count;
                for (int i = 0; i < deviceOrder.Count; i++)
                {
                    var s = deviceOrder[i];
                    var w = workers[s];
                    if (w.IsRunning) running++;
                    if (w.HasError) errors++;
                    totalSuccess += w.Success;
                    if (cards.ContainsKey(s)) cards[s].Invalidate();
                    if (i < cmbPreviewDevice.Items.Count)
                    {
                        string t = w.GetDisplayTitle();
                        if (cmbPreviewDevice.Items[i].ToString() != t) { syncingCombo = true; cmbPreviewDevice.Items[i] = t; syncingCombo = false; }
                    }
                }
            }
            lblSummary.Text = "在线 " + online + " 台  ·  运行中 " + running + " 台  ·  累计成功 " + totalSuccess + " 次" + (errors > 0 ? "  ·  异常 " + errors + " 台" : "");
            lblSummary.ForeColor = errors > 0 ? CRed : CMuted;
            btnStartAll.Enabled = online > 0; btnStopAll.Enabled = running > 0;
            btnStartAll.Invalidate(); btnStopAll.Invalidate();

            var sel = GetSelectedWorker();
            if (sel != null)
            {
                string kind = sel.IsEmulator ? "模拟器" : "真机";
                string title = "当前设备参数：" + sel.ModelName + " (" + kind + " · " + sel.Serial + ")";
                if (lblSettingsTitle.Text != title) lblSettingsTitle.Text = title;
            }
        }
        catch { }
    }

    void OnRefresh(object sender, EventArgs e)
    {
        new Thread(delegate () { LogSystem("正在刷新设备列表…"); List<string> onl = GetAllOnlineDevices(); SyncDevicesList(onl); if (onl.Count == 0) LogSystem("未检测到在线设备。"); }) { IsBackground = true }.Start();
    }

    void OnScanEmulators(object sender, EventArgs e)
    {
        new Thread(delegate () { LogSystem("正在扫描本地模拟器…"); int n = ScanLocalEmulatorsInternal(); List<string> onl = GetAllOnlineDevices(); SyncDevicesList(onl); LogSystem(n > 0 ? ("扫描完成，新连接 " + n + " 台模拟器，当前共 " + onl.Count + " 台。") : ("扫描完成，当前在线设备共 " + onl.Count + " 台。")); }) { IsBackground = true }.Start();
    }

    void WatchDevicesLoop()
    {
        try { ScanLocalEmulatorsInternal(); } catch { }
        while (!appQuit)
        {
            try
            {
                List<string> online = GetAllOnlineDevices();
                SyncDevicesList(online);
                string sel = selectedSerial;
                if (!previewPaused && !string.IsNullOrEmpty(sel) && (!scrcpyOn || scrcpySerial != sel) && Environment.TickCount > scrcpyRetryAt)
                {
                    StartScrcpy(sel);
                }
            }
            catch { }
            Thread.Sleep(4000);
        }
    }

    void OnTogglePreview(object sender, EventArgs e)
    {
        previewPaused = !previewPaused;
        btnTogglePreview.Text = previewPaused ? "开启投屏" : "暂停投屏"; btnTogglePreview.Invalidate();
        if (previewPaused)
        {
            StopScrcpy();
            if (picPhone.Image != null) { try { picPhone.Image.Dispose(); } catch { } picPhone.Image = null; }
            lblPreviewHint.Text = "投屏已暂停（设备后台继续运行）";
        }
        else
        {
            lblPreviewHint.Text = "正在恢复投屏…";
            string t = selectedSerial;
            if (!string.IsNullOrEmpty(t)) new Thread(delegate () { scrcpyRetryAt = 0; StartScrcpy(t); }) { IsBackground = true }.Start();
        }
    }

    byte[] ScreenCapBytes(string serial)
    {
        if (string.IsNullOrEmpty(serial)) return null;
        try{ using (Process p = Process.Start(new ProcessStartInfo(adbPath, "-s " + serial + " exec-out screencap -p"){UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true})){
        if (p==null) return null; MemoryStream ms=new MemoryStream(); try{p.StandardOutput.BaseStream.CopyTo(ms);}catch{} try{p.StandardError.ReadToEnd();}catch{} if(!p.WaitForExit(8000)){try{p.Kill();}catch{}} return ms.ToArray(); } }catch{return null;}
    }

    void PreviewLoop()
    {
        while (!appQuit)
        {
            try
            {
                var w = GetSelectedWorker();
                if (previewPaused || scrcpyOn || w == null || !w.Config.UseBuiltinPreview) { Thread.Sleep(600); continue; }
                byte[] buf = ScreenCapBytes(w.Serial);
                if (buf == null || buf.Length < 2000) { Thread.Sleep(1200); continue; }
                Image src = Image.FromStream(new MemoryStream(buf));
                if (picPhone.IsDisposed) { src.Dispose(); continue; }
                if (picPhone.InvokeRequired) picPhone.BeginInvoke((Action)delegate { SetPreviewImage(src); });
                else SetPreviewImage(src);
            }
            catch { }
            Thread.Sleep(350);
        }
    }

    void SetPreviewImage(Image img)
    {
        if (picPhone.IsDisposed) { try { img.Dispose(); } catch { } return; }
        Image old = picPhone.Image; picPhone.Image = img;
        if (old != null) { try { old.Dispose(); } catch { } }
    }

    void SetPreviewHint(string msg)
    {
        try
        {
            if (lblPreviewHint.IsDisposed) return;
            if (lblPreviewHint.InvokeRequired) { lblPreviewHint.BeginInvoke((Action)delegate { SetPreviewHint(msg); }); return; }
            lblPreviewHint.Text = msg;
        }
        catch { }
    }

    void OnPhoneClick(object sender, MouseEventArgs e)
    {
        if (scrcpyOn || previewPaused || string.IsNullOrEmpty(selectedSerial)) return;
        Image cur = picPhone.Image; if (cur == null) return;
        float iw = cur.Width, ih = cur.Height, cw = picPhone.ClientSize.Width, ch = picPhone.ClientSize.Height;
        float sc = Math.Min(cw / iw, ch / ih), offx = (cw - iw * sc) / 2.0f, offy = (ch - ih * sc) / 2.0f;
        int tx = (int)((e.X - offx) / sc), ty = (int)((e.Y - offy) / sc);
        if (tx < 0 || ty < 0 || tx > iw || ty > ih) return;
        RunAdb("-s " + selectedSerial + " shell input tap " + tx + " " + ty, 5000);
    }

    void StartScrcpy(string dev)
    {
        lock (scrcpyLock)
        {
            if (string.IsNullOrEmpty(dev) || previewPaused) return;
            if (scrcpyProc != null) { bool alive = false; try { alive = !scrcpyProc.HasExited; } catch { } if (alive && scrcpySerial == dev) return; StopScrcpy(); }
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            string sc = Path.Combine(dir, "scrcpy", "scrcpy.exe");
            if (!File.Exists(sc)) return;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(sc, "--no-audio --max-size=720 --max-fps=30 --window-title=设备画面 --window-borderless -s " + dev);
                psi.WorkingDirectory = Path.Combine(dir, "scrcpy"); psi.UseShellExecute = false; psi.CreateNoWindow = true;
                scrcpyProc = Process.Start(psi); scrcpySerial = dev; scrcpyOn = true;
                SetPreviewHint("正在连接投屏：" + dev + " …");
                new Thread(EmbedScrcpy) { IsBackground = true }.Start();
            }
            catch { scrcpyOn = false; scrcpyRetryAt = Environment.TickCount + 30000; }
        }
    }

    void EmbedScrcpy()
    {
        IntPtr h = IntPtr.Zero;
        for (int i = 0; i < 20; i++)
        {
            Thread.Sleep(200);
            if (scrcpyProc == null) return;
            bool exited = false; try { exited = scrcpyProc.HasExited; } catch { }
            if (exited) break;
            try { scrcpyProc.Refresh(); h = scrcpyProc.MainWindowHandle; } catch { }
            if (h != IntPtr.Zero) break;
        }
        if (h == IntPtr.Zero)
        {
            scrcpyOn = false; scrcpyRetryAt = Environment.TickCount + 30000;
            try { if (scrcpyProc != null && !scrcpyProc.HasExited) scrcpyProc.Kill(); } catch { }
            scrcpyProc = null; return;
        }
        try
        {
            SetParent(h, picPhone.Handle);
            int st = GetWindowLong(h, -16);
            st &= ~0x00C00000; st &= ~0x00040000; st &= 0x7FFFFFFF; st |= 0x40000000;
            SetWindowLong(h, -16, st);
            scrcpyHwnd = h; ResizeEmbedded(); SetPreviewHint("仅显示当前选中设备画面（点画面 = 点设备）");
        }
        catch { }
    }

    void ResizeEmbedded()
    {
        if (scrcpyHwnd == IntPtr.Zero) return;
        try { int cw = picPhone.ClientSize.Width, ch = picPhone.ClientSize.Height; if (cw < 10 || ch < 10) return; MoveWindow(scrcpyHwnd, 0, 0, cw, ch, true); }
        catch { }
    }

    void StopScrcpy()
    {
        scrcpyOn = false; scrcpyHwnd = IntPtr.Zero; scrcpySerial = null;
        try { if (scrcpyProc != null && !scrcpyProc.HasExited) scrcpyProc.Kill(); } catch { }
        scrcpyProc = null;
    }

    void KeepAliveLoop()
    {
        while (!appQuit)
        {
            try {
                List<DeviceWorker> snap = new List<DeviceWorker>();
                lock (workersLock) { foreach (var w in workers.Values) snap.Add(w); }
                foreach (var w in snap) w.KeepAwakeTick();
            } catch { }
            Thread.Sleep(15000);
        }
    }

    void OnStartAll(object sender, EventArgs e)
    {
        List<DeviceWorker> batch = new List<DeviceWorker>();
        lock (workersLock) { foreach (var s in deviceOrder) { var w = workers[s]; if (w.SelectedForBatch && !w.IsRunning) batch.Add(w); } }
        if (batch.Count == 0) { MessageBox.Show("请先勾选至少一台未运行的设备。", "提示"); return; }
        SaveConfig();
        LogSystem("并行启动 " + batch.Count + " 台已勾选设备…");
        foreach (var w in batch) w.Start();
        RefreshUiSummary();
    }

    void OnStopAll(object sender, EventArgs e)
    {
        LogSystem("正在停止全部运行中的设备…");
        lock (workersLock) { foreach (var w in workers.Values) w.Stop(); }
        RefreshUiSummary();
    }

    void OnClosing(object sender, FormClosingEventArgs e)
    {
        appQuit = true;
        lock (workersLock) { foreach (var w in workers.Values) w.Stop(); }
        StopScrcpy();
        lock (workersLock) { foreach (var w in workers.Values) w.Join(800); }
    }

    void LoadConfig()
    {
        string dir = Path.GetDirectoryName(Application.ExecutablePath);
        string ini = Path.Combine(dir, "config.ini");
        if (!File.Exists(ini)) { SaveConfig(); return; }
        try
        {
            foreach (string ln in File.ReadAllLines(ini))
            {
                string t = ln.Trim();
                if (t.StartsWith("package=")) packageName = t.Substring(8).Trim();
                else if (t.StartsWith("maxIdleRounds=")) { int v = 0; if (int.TryParse(t.Substring(14).Trim(), out v) && v >= 1) maxIdleRounds = v; }
                else if (t.StartsWith("intervalSeconds=")) { int v = 0; if (int.TryParse(t.Substring(16).Trim(), out v) && v >= 1) defaultConfig.IntervalSec = v; }
                else if (t.StartsWith("targetDays=")) { int v = 0; if (int.TryParse(t.Substring(11).Trim(), out v) && v >= 0) defaultConfig.TargetDays = v; }
            }
        }
        catch { }
    }

    void SaveConfig()
    {
        try
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            string ini = Path.Combine(dir, "config.ini");
            File.WriteAllText(ini, "[app]\r\npackage=" + packageName + "\r\nmaxIdleRounds=" + maxIdleRounds + "\r\nintervalSeconds=" + defaultConfig.IntervalSec + "\r\ntargetDays=" + defaultConfig.TargetDays + "\r\n", Encoding.UTF8);
        }
        catch { }
    }

    [STAThread]
    public static void Main()
    {
        AppDomain.CurrentDomain.UnhandledException += delegate (object s, System.UnhandledExceptionEventArgs e) { try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run.log"), "UnhandledException: " + e.ExceptionObject + "\r\n"); } catch { } };
        Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run.log"), "ThreadException: " + e.Exception + "\r\n"); } catch { } };
        try
        {
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
        catch (Exception ex) { try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run.log"), "Main exception: " + ex + "\r\n"); } catch { } }
    }
}
