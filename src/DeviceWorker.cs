using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

public class DeviceWorker
{
    // 界面上要找的文字
    static readonly string[] PopupCloseTexts = { "关闭", "跳过", "我知道了", "以后再说" };
    static readonly string[] LiveRoomTexts = { "直播间", "正在直播" };
    static readonly string[] RewardTexts = { "恭喜获得", "奖励已到账" };
    static readonly string[] RewardCloseTexts = { "开心收下", "收下", "确定" };
    static readonly string[] AdTexts = { "秒后可领取奖励", "广告加载中" };
    static readonly string[] EntryFreeTexts = { "领免费时长" };
    static readonly string[] EntryLosslessTexts = { "领无损音质" };
    static readonly Regex DaysRegex = new Regex(@"累计免费\s*(\d+)\s*天");
    const int AdTimeoutSec = 20, UnstuckEvery = 3;

    public readonly string Serial;
    public readonly string ModelName;
    public readonly bool IsEmulator;
    public DeviceConfig Config;
    public volatile bool SelectedForBatch = true;
    public volatile bool IsRunning = false;
    public volatile bool HasError = false;
    public volatile int Success = 0;

    readonly string adbPath, packageName, shortName;
    readonly int maxIdleRounds;
    readonly Action<string, string, string> log;
    readonly Action refresh;
    volatile bool stopRequested = false;
    Thread thread;
    bool lastWasFree = false;

    public DeviceWorker(string serial, string adbPath, string packageName, int maxIdleRounds, DeviceConfig config, Action<string, string, string> log, Action refresh)
    {
        Serial = serial; this.adbPath = adbPath; this.packageName = packageName; this.maxIdleRounds = maxIdleRounds;
        Config = config.Clone(); this.log = log; this.refresh = refresh;
        IsEmulator = serial.StartsWith("emulator-") || serial.StartsWith("127.0.0.1:");
        string model = Adb("shell getprop ro.product.model", 5000).Trim();
        ModelName = model == "" || model.Contains("error") ? serial : model;
        shortName = ModelName + "-" + (serial.Length > 4 ? serial.Substring(serial.Length - 4) : serial);
    }

    public string GetDisplayTitle() { return ModelName + " (" + Serial + ") · " + (IsRunning ? "运行中" : HasError ? "异常" : "空闲"); }

    public void Start()
    {
        if (IsRunning) return;
        stopRequested = false; HasError = false; IsRunning = true;
        thread = new Thread(Loop); thread.IsBackground = true; thread.Start();
        refresh();
    }

    public void Stop() { stopRequested = true; }

    public void Join(int ms) { var t = thread; if (t != null) t.Join(ms); }

    public void KeepAwakeTick() { if (IsRunning) Key("KEYCODE_WAKEUP"); }
    public void SendBack() { Key("KEYCODE_BACK"); }
    public void SendHome() { Key("KEYCODE_HOME"); }
    public void SendMediaPause() { Key("KEYCODE_MEDIA_PAUSE"); }

    void Loop()
    {
        Log("开始运行，打开应用 " + packageName);
        try
        {
            LaunchApp();
            int idle = 0;
            DateTime adSince = DateTime.MinValue;
            while (!stopRequested)
            {
                List<NodeInfo> nodes = ReadScreen();
                if (nodes == null) { HasError = true; Log("读取画面失败，设备已断开，本次运行结束。"); break; }
                var cfg = Config;
                NodeInfo n;
                bool acted = true;
                int days = ReadDays(nodes);
                bool ad = Find(nodes, AdTexts) != null;
                if (!ad) adSince = DateTime.MinValue;
                if ((n = Find(nodes, PopupCloseTexts)) != null) { Tap(n); Log("检测到弹窗，已点击「" + n.Text + "」关闭。"); }
                else if (Find(nodes, LiveRoomTexts) != null) { Key("KEYCODE_BACK"); Log("误入直播间，已跳出。"); }
                else if (Find(nodes, RewardTexts) != null)
                {
                    Success++;
                    Log("领取成功，本机累计成功 " + Success + " 次。");
                    n = Find(nodes, RewardCloseTexts);
                    if (n != null) Tap(n); else Key("KEYCODE_BACK");
                    refresh();
                }
                else if (ad)
                {
                    if (adSince == DateTime.MinValue) { adSince = DateTime.Now; Log("广告播放中，等待奖励…"); }
                    else if ((DateTime.Now - adSince).TotalSeconds > AdTimeoutSec) { Key("KEYCODE_BACK"); adSince = DateTime.MinValue; Log("广告等待超时（" + AdTimeoutSec + " 秒），已返回。"); }
                }
                else if (cfg.TargetDays > 0 && days >= cfg.TargetDays) { Log("已累计免费 " + days + " 天，达标（目标 " + cfg.TargetDays + " 天），本次运行结束。"); break; }
                else acted = cfg.AutoEnter && EnterEntry(nodes, cfg);

                if (acted) idle = 0;
                else
                {
                    idle++;
                    if (idle >= maxIdleRounds) { Log("连续 " + idle + " 轮无可领取内容，正常退出。"); break; }
                    if (idle % UnstuckEvery == 0) { Log("连续 " + idle + " 轮无操作，重新打开应用脱困。"); Key("KEYCODE_BACK"); LaunchApp(); }
                }
                Pause(cfg.IntervalSec * 1000);
            }
            if (stopRequested) Log("已停止。");
        }
        catch (Exception ex) { HasError = true; Log("运行异常：" + ex.Message); }
        IsRunning = false;
        refresh();
    }

    bool EnterEntry(List<NodeInfo> nodes, DeviceConfig cfg)
    {
        NodeInfo free = cfg.EnableFreeListen ? Find(nodes, EntryFreeTexts) : null;
        NodeInfo lossless = cfg.EnableLossless ? Find(nodes, EntryLosslessTexts) : null;
        bool useFree = free != null && (lossless == null || !lastWasFree);
        NodeInfo n = useFree ? free : lossless;
        if (n == null) return false;
        lastWasFree = useFree;
        Tap(n);
        Log("进入广告：" + (useFree ? "免费听时长" : "无损音质"));
        return true;
    }

    static int ReadDays(List<NodeInfo> nodes)
    {
        foreach (var n in nodes) { var m = DaysRegex.Match(n.Text + " " + n.Desc); if (m.Success) return int.Parse(m.Groups[1].Value); }
        return -1;
    }

    static NodeInfo Find(List<NodeInfo> nodes, string[] texts)
    {
        foreach (var n in nodes)
            foreach (var t in texts)
                if (n.Text.Contains(t) || n.Desc.Contains(t)) return n;
        return null;
    }

    List<NodeInfo> ReadScreen()
    {
        string r = Adb("shell uiautomator dump /sdcard/window_dump.xml", 15000);
        if (r.Contains("not found") || r.Contains("offline") || !r.Contains("dumped")) return null;
        string xml = Adb("shell cat /sdcard/window_dump.xml", 10000);
        int at = xml.IndexOf("<?xml");
        if (at < 0) return null;
        var doc = new XmlDocument();
        try { doc.LoadXml(xml.Substring(at).Trim()); } catch { return null; }
        var list = new List<NodeInfo>();
        foreach (XmlElement e in doc.GetElementsByTagName("node"))
        {
            var m = Regex.Match(e.GetAttribute("bounds"), @"\[(\d+),(\d+)\]\[(\d+),(\d+)\]");
            if (!m.Success) continue;
            list.Add(new NodeInfo {
                X1 = int.Parse(m.Groups[1].Value), Y1 = int.Parse(m.Groups[2].Value), X2 = int.Parse(m.Groups[3].Value), Y2 = int.Parse(m.Groups[4].Value),
                Text = e.GetAttribute("text"), Desc = e.GetAttribute("content-desc"), Id = e.GetAttribute("resource-id")
            });
        }
        return list;
    }

    void LaunchApp() { Adb("shell monkey -p " + packageName + " -c android.intent.category.LAUNCHER 1", 10000); Pause(1500); }

    void Tap(NodeInfo n) { Adb("shell input tap " + n.CX + " " + n.CY, 5000); }

    void Key(string code) { Adb("shell input keyevent " + code, 5000); }

    void Pause(int ms) { for (int t = 0; t < ms && !stopRequested; t += 200) Thread.Sleep(200); }

    void Log(string msg) { log(Serial, shortName, msg); }

    string Adb(string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(adbPath, "-s " + Serial + " " + args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                return (o.Wait(500) ? o.Result : "") + (e.Wait(500) ? e.Result : "");
            }
        }
        catch { return ""; }
    }
}
