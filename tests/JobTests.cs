using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 每个用例：两台替身设备（16384、16416，都在 MainForm.EmulatorPorts 里）+ 一个真正的 MainForm 窗口，经真 adb 连接。
public class JobTests : IDisposable
{
    const string A = "127.0.0.1:16384", B = "127.0.0.1:16416";
    static readonly string Ini = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "config.ini");
    readonly FakeDevice devA = new FakeDevice(16384), devB = new FakeDevice(16416);
    MainForm form;

    void Open(string ini = "package=com.luna.music\nmaxIdleRounds=4\nintervalSeconds=1\ntargetDays=3\n")
    {
        if (ini == null) File.Delete(Ini); else File.WriteAllText(Ini, ini);
        devA.Start(); devB.Start();
        form = new MainForm(); form.Show();
        Until(() => Workers.ContainsKey(A) && Workers.ContainsKey(B) && Cards.Count >= 2);
    }

    public void Dispose()
    {
        if (form != null) form.Close();
        devA.Stop(); devB.Stop();
        Process.Start("adb", "disconnect").WaitForExit();
        File.Delete(Ini);
    }

    T F<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
    void Call(string name, params object[] args) { typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args); }
    static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty }); }
    static T Child<T>(DeviceCard c, string name) { return (T)typeof(DeviceCard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c); }
    Dictionary<string, DeviceWorker> Workers { get { return F<Dictionary<string, DeviceWorker>>("workers"); } }
    Dictionary<string, DeviceCard> Cards { get { return F<Dictionary<string, DeviceCard>>("cards"); } }
    string Log { get { return F<RichTextBox>("rtbLog").Text; } }
    string Summary { get { return F<Label>("lblSummary").Text; } }

    static void Until(Func<bool> cond, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond()) { Assert.True(sw.ElapsedMilliseconds < ms, "等待超时"); Application.DoEvents(); Thread.Sleep(50); }
        Application.DoEvents();
    }

    void RunOn(string serial, int ms)
    {
        Click(Child<CleanButton>(Cards[serial], "btnRun"));
        Until(() => Workers[serial].IsRunning, 3000);
        Until(() => !Workers[serial].IsRunning, ms);
    }

    [Fact]
    public void Start_OpensWindowLogsAndWritesDefaultConfig()
    {
        Open(null);
        Assert.Equal(4, form.Controls.OfType<FlatCard>().Count());
        Assert.Contains("程序已启动", Log);
        Assert.Contains("程序已启动", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run.log")));
        Assert.Contains("maxIdleRounds=10", File.ReadAllText(Ini));
    }

    [Fact]
    public void DeviceList_ShowsCardsAndDropsIdleDeviceThatLeaves()
    {
        Open();
        Assert.Equal("Stub-16384", Workers[A].ModelName);
        Assert.True(Workers[A].IsEmulator);
        Until(() => Summary.StartsWith("在线 2 台"));
        devB.Stop();
        Call("OnRefresh", null, EventArgs.Empty);
        Until(() => Log.Contains("设备已断开：" + B));
        Assert.False(Workers.ContainsKey(B));
        Until(() => Cards.Count == 1);
    }

    [Fact]
    public void EmulatorScan_ConnectsOpenPortsAndReportsCount()
    {
        Open();
        Assert.Contains("发现本地模拟器并已连接：" + A, Log);
        Process.Start("adb", "disconnect " + B).WaitForExit();
        Call("OnScanEmulators", null, EventArgs.Empty);
        Until(() => Log.Contains("扫描完成，新连接 1 台模拟器"));
    }

    [Fact]
    public void Selection_CardClickAndDropdownSelectTheDevice()
    {
        Open();
        Click(Cards[B]);
        Assert.Equal(B, F<string>("selectedSerial"));
        Assert.True(Cards[B].IsSelected);
        Assert.False(Cards[A].IsSelected);
        Assert.Equal(F<List<string>>("deviceOrder").IndexOf(B), F<ComboBox>("cmbPreviewDevice").SelectedIndex);
        Assert.Contains("Stub-16416 (模拟器 · " + B + ")", F<Label>("lblSettingsTitle").Text);
        F<ComboBox>("cmbPreviewDevice").SelectedIndex = F<List<string>>("deviceOrder").IndexOf(A);
        Assert.Equal(A, F<string>("selectedSerial"));
        Assert.True(Cards[A].IsSelected);
    }

    [Fact]
    public void Settings_EditSelectedDeviceKeepOneModeAndApplyToAll()
    {
        Open();
        Assert.Equal(4, F<int>("maxIdleRounds"));
        Click(Cards[A]);
        Assert.Equal(3, Workers[A].Config.TargetDays);
        var days = F<ModernStepper>("stpTargetDays");
        days.Value = -5;
        Assert.Equal(0, Workers[A].Config.TargetDays);
        Assert.Equal(3, Workers[B].Config.TargetDays);
        F<CheckBox>("chkModeFree").Checked = false;
        F<CheckBox>("chkModeLossless").Checked = false;
        Assert.True(F<CheckBox>("chkModeLossless").Checked);
        Assert.False(Workers[A].Config.EnableFreeListen);
        Click(F<LinkLabel>("lnkApplyAll"));
        Assert.Equal(0, Workers[B].Config.TargetDays);
        Assert.False(Workers[B].Config.EnableFreeListen);
        Assert.NotSame(Workers[A].Config, Workers[B].Config);
        Assert.Contains("targetDays=0", File.ReadAllText(Ini));
    }

    [Fact]
    public void RunOne_CollectsRewardsPassesPopupAndLiveRoomUntilTarget()
    {
        Open();
        RunOn(A, 60000);
        Assert.Equal(3, Workers[A].Success);
        Assert.Equal(3, devA.Days);
        Assert.False(Workers[A].HasError);
        foreach (var word in new[] { "弹窗", "直播间", "成功", "达标" }) Assert.Contains(word, Log);
        Assert.Contains("累计成功 3 次", Summary);
        Assert.Equal(0, Workers[B].Success);
    }

    [Fact]
    public void RunOne_NoTargetBacksOutOfStuckAdThenExitsWhenIdle()
    {
        Open("maxIdleRounds=4\nintervalSeconds=1\ntargetDays=0\n");
        RunOn(A, 90000);
        Assert.Equal(4, Workers[A].Success);
        foreach (var word in new[] { "超时", "脱困", "正常退出" }) Assert.Contains(word, Log);
    }

    [Fact]
    public void RunOne_WithoutAutoEnterTapsNoEntry()
    {
        Open();
        Click(Cards[A]);
        F<CheckBox>("chkAutoEnter").Checked = false;
        RunOn(A, 30000);
        Assert.Equal(0, devA.Ads);
        Assert.Contains("正常退出", Log);
    }

    [Fact]
    public void RunOne_DeviceGoneEndsRunWithError()
    {
        Open();
        Click(Child<CleanButton>(Cards[A], "btnRun"));
        Until(() => Log.Contains("弹窗"));
        devA.Stop();
        Until(() => !Workers[A].IsRunning, 30000);
        Assert.True(Workers[A].HasError);
        Assert.Contains("断开", Log);
        Until(() => Summary.Contains("异常 1 台"));
    }

    [Fact]
    public void Batch_StartsOnlyCheckedDevicesAndStopsAll()
    {
        Open();
        F<CheckBox>("chkSelectAll").Checked = false;
        Assert.False(Workers[A].SelectedForBatch);
        Until(() => !Child<CheckBox>(Cards[B], "chkBatch").Checked);
        Child<CheckBox>(Cards[B], "chkBatch").Checked = true;
        Click(F<CleanButton>("btnStartAll"));
        Assert.True(Workers[B].IsRunning);
        Assert.False(Workers[A].IsRunning);
        Click(F<CleanButton>("btnStopAll"));
        Until(() => !Workers[B].IsRunning);
        Assert.Contains("已停止", Log);
    }

    [Fact]
    public void Preview_ShowsScreenTapsItAndPauses()
    {
        Open();
        Click(Cards[A]);
        F<CheckBox>("chkBuiltinPreview").Checked = true;
        var pic = F<PictureBox>("picPhone");
        Until(() => pic.Image != null);
        Assert.Equal(360, pic.Image.Width);
        // 图 360x640 缩放进 328x440：比例 0.6875，左右留白 40.25；设备 (180,320) 处是"音乐"图标
        Call("OnPhoneClick", pic, new MouseEventArgs(MouseButtons.Left, 1, 164, 220, 0));
        Assert.Equal("popup", devA.Screen);
        Click(F<CleanButton>("btnTogglePreview"));
        Assert.Null(pic.Image);
        Assert.Equal("开启投屏", F<CleanButton>("btnTogglePreview").Text);
    }

    [Fact]
    public void Keys_ReachTheSelectedDevice()
    {
        Open();
        Click(Cards[B]);
        foreach (var b in new[] { "btnKeyBack", "btnKeyHome", "btnKeyPause" }) Click(F<CleanButton>(b));
        Assert.Equal(new[] { "KEYCODE_BACK", "KEYCODE_HOME", "KEYCODE_MEDIA_PAUSE" }, devB.Keys.ToArray());
        Assert.Empty(devA.Keys);
    }

    [Fact]
    public void Log_FiltersByCurrentDeviceAndClears()
    {
        Open();
        Click(Cards[A]);
        Workers[A].Start(); Workers[A].Stop();
        Until(() => Log.Contains("[Stub-16384-6384] 已停止"));
        Click(Cards[B]);
        Click(F<CleanButton>("btnLogCurrent"));
        Assert.DoesNotContain("Stub-16384", Log);
        Assert.Contains("程序已启动", Log);
        Assert.Equal(F<CleanButton>("btnLogAll").BgColor, System.Drawing.Color.White);
        Click(F<CleanButton>("btnLogAll"));
        Assert.Contains("Stub-16384", Log);
        Click(F<CleanButton>("btnLogClear"));
        Assert.Equal("", Log);
    }

    [Fact]
    public void KeepAwake_WakesOnlyRunningDevices()
    {
        Open("maxIdleRounds=50\nintervalSeconds=1\ntargetDays=0\n");
        Workers[A].Start();
        Workers[A].KeepAwakeTick(); Workers[B].KeepAwakeTick();
        Assert.Contains("KEYCODE_WAKEUP", devA.Keys);
        Assert.DoesNotContain("KEYCODE_WAKEUP", devB.Keys.ToArray());
    }

    [Fact]
    public void Closing_StopsEveryWorker()
    {
        Open("maxIdleRounds=50\nintervalSeconds=1\ntargetDays=0\n");
        Click(F<CleanButton>("btnStartAll"));
        Until(() => Log.Contains("开始运行"));
        form.Close();
        Until(() => !Workers[A].IsRunning && !Workers[B].IsRunning, 5000);
    }
}
