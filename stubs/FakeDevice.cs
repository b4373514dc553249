// 替身设备（stand-in，不是真机）：每个端口一台假的安卓设备，在 127.0.0.1 上讲 adb 线协议的设备端，
// Debian 的真 adb 把它当作模拟器。设备里只有一个小"音乐 App"的几屏（福利页、广告、奖励、弹窗、直播间），
// 回答 getprop、monkey 启动、uiautomator dump / cat、input tap / keyevent 和 screencap -p。
// 用法：mono FakeDevice.exe 5555 7555
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

public class FakeDevice
{
    const uint CNXN = 0x4e584e43, OPEN = 0x4e45504f, OKAY = 0x59414b4f, WRTE = 0x45545257, CLSE = 0x45534c43;
    const int W = 360, H = 640, AdSeconds = 2, StuckAd = 4;

    class Node { public string Text, Id; public Rectangle R; public Action Tap; }

    public readonly int Port;
    public readonly string Model;
    public string Screen = "home";
    public int Days, Ads;
    public readonly List<string> Keys = new List<string>();
    int freeLeft = 2, losslessLeft = 2;
    bool launchedOnce;
    DateTime adStart;
    string dump, adMode;
    readonly object gate = new object();
    TcpListener listener;
    readonly List<TcpClient> clients = new List<TcpClient>();

    public FakeDevice(int port) { Port = port; Model = "Stub-" + port; }

    public static void Main(string[] args)
    {
        foreach (var a in args) { new FakeDevice(int.Parse(a)).Start(); Console.WriteLine("替身设备已监听 127.0.0.1:" + a); }
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, Port); listener.Start();
        new Thread(delegate () {
            try { while (true) { var c = listener.AcceptTcpClient(); lock (clients) clients.Add(c); new Thread(delegate () { Serve(c); }) { IsBackground = true }.Start(); } }
            catch { }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Stop();
        lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
    }

    // ---- adb 线协议（设备端） ----
    void Serve(TcpClient c)
    {
        var s = c.GetStream();
        var okays = new Dictionary<uint, AutoResetEvent>();
        uint nextId = 0; int maxData = 4096;
        try
        {
            var head = new byte[24];
            while (ReadFull(s, head))
            {
                uint cmd = BitConverter.ToUInt32(head, 0), a0 = BitConverter.ToUInt32(head, 4), a1 = BitConverter.ToUInt32(head, 8);
                var data = new byte[BitConverter.ToUInt32(head, 12)];
                if (!ReadFull(s, data)) break;
                AutoResetEvent ev;
                if (cmd == CNXN) { maxData = Math.Min(4096, (int)a1); Send(s, CNXN, 0x01000000, 4096, Encoding.ASCII.GetBytes("device::ro.product.model=" + Model + ";\0")); }
                else if (cmd == OPEN)
                {
                    uint mine = ++nextId, its = a0; ev = new AutoResetEvent(false);
                    lock (okays) okays[mine] = ev;
                    Send(s, OKAY, mine, its, null);
                    string svc = Encoding.UTF8.GetString(data).TrimEnd('\0');
                    int max = maxData;
                    new Thread(delegate () {
                        byte[] o = Execute(svc);
                        try
                        {
                            for (int i = 0; i < o.Length; i += max)
                            {
                                var part = new byte[Math.Min(max, o.Length - i)]; Array.Copy(o, i, part, 0, part.Length);
                                Send(s, WRTE, mine, its, part);
                                if (!ev.WaitOne(5000)) break;
                            }
                            Send(s, CLSE, mine, its, null);
                        }
                        catch { }
                    }) { IsBackground = true }.Start();
                }
                else if (cmd == OKAY) { lock (okays) { if (okays.TryGetValue(a1, out ev)) ev.Set(); } }
                else if (cmd == WRTE) Send(s, OKAY, a1, a0, null);
                else if (cmd == CLSE) { lock (okays) okays.Remove(a1); }
            }
        }
        catch { }
        c.Close();
    }

    static bool ReadFull(Stream s, byte[] buf)
    {
        for (int n = 0, r; n < buf.Length; n += r) { r = s.Read(buf, n, buf.Length - n); if (r <= 0) return false; }
        return true;
    }

    static void Send(Stream s, uint cmd, uint a0, uint a1, byte[] data)
    {
        data = data ?? new byte[0];
        uint sum = 0; foreach (var b in data) sum += b;
        var m = new MemoryStream();
        foreach (var v in new uint[] { cmd, a0, a1, (uint)data.Length, sum, cmd ^ 0xFFFFFFFF }) m.Write(BitConverter.GetBytes(v), 0, 4);
        m.Write(data, 0, data.Length);
        lock (s) { s.Write(m.ToArray(), 0, (int)m.Length); }
    }

    // ---- 设备上的命令 ----
    byte[] Execute(string svc)
    {
        string cmd = svc.Substring(svc.IndexOf(':') + 1).Replace("'", "");
        string[] t = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (!cmd.StartsWith("screencap") && !cmd.StartsWith("uiautomator") && !cmd.StartsWith("cat")) Console.WriteLine("[" + Port + "] " + cmd);
        lock (gate)
        {
            string o;
            if (cmd == "getprop ro.product.model") o = Model + "\n";
            else if (cmd == "screencap -p") return Png();
            else if (t[0] == "monkey") { Launch(); o = "Events injected: 1\n"; }
            else if (t[0] == "uiautomator" && t.Length > 2) { dump = Xml(); o = "UI hierchary dumped to: " + t[2] + "\n"; }
            else if (t[0] == "cat") o = dump ?? "cat: " + t[1] + ": No such file or directory\n";
            else if (t[0] == "input" && t[1] == "tap") { Tap(int.Parse(t[2]), int.Parse(t[3])); o = ""; }
            else if (t[0] == "input" && t[1] == "keyevent") { Key(t[2]); o = ""; }
            else o = "/system/bin/sh: " + t[0] + ": not found\n";
            return Encoding.UTF8.GetBytes(o);
        }
    }

    // ---- 设备上的音乐 App ----
    void Launch() { Screen = launchedOnce ? "page" : "popup"; launchedOnce = true; }

    void Key(string k)
    {
        Keys.Add(k);
        if (k == "KEYCODE_HOME" || (k == "KEYCODE_BACK" && Screen == "page")) Screen = "home";
        else if (k == "KEYCODE_BACK" && Screen != "home") Screen = "page";
    }

    void Tap(int x, int y)
    {
        var nodes = Nodes();
        for (int i = nodes.Count - 1; i >= 0; i--)
            if (nodes[i].R.Contains(x, y)) { if (nodes[i].Tap != null) nodes[i].Tap(); return; }
    }

    void EnterAd(string mode)
    {
        Screen = "ad"; Ads++; adStart = DateTime.Now; adMode = mode;
    }

    List<Node> Nodes()
    {
        if (Screen == "ad" && Ads != StuckAd && (DateTime.Now - adStart).TotalSeconds >= AdSeconds) { Screen = "granted"; Days++; if (adMode == "free") freeLeft--; else losslessLeft--; }
        var n = new List<Node>();
        Action<string, string, int, int, int, int, Action> add = delegate (string text, string id, int x, int y, int w, int h, Action tap) {
            n.Add(new Node { Text = text, Id = id, R = new Rectangle(x, y, w, h), Tap = tap });
        };
        if (Screen == "home") { add("桌面", "", 0, 30, W, 40, null); add("音乐", "app_icon", 140, 280, 80, 80, Launch); return n; }
        if (Screen == "ad")
        {
            add("广告", "ad_label", 0, 30, W, 40, null);
            add(Ads == StuckAd ? "广告加载中…" : (AdSeconds - (int)(DateTime.Now - adStart).TotalSeconds) + " 秒后可领取奖励", "ad_countdown", 40, 300, 280, 40, null);
            return n;
        }
        if (Screen == "granted")
        {
            add("恭喜获得奖励", "reward_title", 40, 240, 280, 40, null);
            add("开心收下", "btn_collect", 100, 320, 160, 48, delegate { Screen = Ads == 2 ? "live" : "page"; });
            return n;
        }
        if (Screen == "live")
        {
            add("直播间", "live_room", 0, 30, W, 40, null); add("主播正在直播", "", 40, 300, 280, 40, null);
            add("关注主播", "btn_follow", 100, 560, 160, 44, delegate { });
            return n;
        }
        add("福利中心", "title", 0, 30, W, 40, null);
        add("已累计免费 " + Days + " 天", "tv_days", 40, 100, 280, 36, null);
        if (freeLeft > 0) add("看广告领免费时长", "entry_free", 40, 180, 280, 56, delegate { EnterAd("free"); });
        if (losslessLeft > 0) add("看广告领无损音质", "entry_lossless", 40, 260, 280, 56, delegate { EnterAd("lossless"); });
        if (freeLeft + losslessLeft == 0) add("今日奖励已领完", "tv_done", 40, 180, 280, 40, null);
        if (Screen == "popup")
        {
            add("", "mask", 0, 0, W, H, null);
            add("新人福利", "popup_title", 40, 220, 280, 40, null);
            add("关闭", "btn_close", 120, 360, 120, 44, delegate { Screen = "page"; });
        }
        return n;
    }

    string Xml()
    {
        var sb = new StringBuilder("<?xml version='1.0' encoding='UTF-8' standalone='yes' ?><hierarchy rotation=\"0\">");
        foreach (var d in Nodes())
            sb.AppendFormat("<node text=\"{0}\" resource-id=\"com.luna.music:id/{1}\" content-desc=\"\" clickable=\"{2}\" bounds=\"[{3},{4}][{5},{6}]\" />",
                SecurityElement.Escape(d.Text), d.Id, d.Tap != null ? "true" : "false", d.R.Left, d.R.Top, d.R.Right, d.R.Bottom);
        return sb.Append("</hierarchy>").ToString();
    }

    byte[] Png()
    {
        using (var bmp = new Bitmap(W, H))
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font(FontFamily.GenericSansSerif, 13f))
        {
            g.Clear(Screen == "home" ? Color.FromArgb(30, 41, 59) : Color.White);
            g.DrawString(Model + "  " + DateTime.Now.ToString("HH:mm:ss"), font, Brushes.Gray, 8, 6);
            foreach (var d in Nodes())
            {
                if (d.Id == "mask") { using (var b = new SolidBrush(Color.FromArgb(140, 0, 0, 0))) g.FillRectangle(b, d.R); continue; }
                if (d.Tap != null) { g.FillRectangle(Brushes.LightSkyBlue, d.R); g.DrawRectangle(Pens.SteelBlue, d.R); }
                g.DrawString(d.Text, font, Screen == "home" ? Brushes.White : Brushes.Black, d.R, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
            }
            var ms = new MemoryStream(); bmp.Save(ms, ImageFormat.Png); return ms.ToArray();
        }
    }
}
