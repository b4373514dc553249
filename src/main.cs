/*
 * Defines a rectangle with text fields whose center is derived from its corners, and a settings
 * object with defaults that can be copied.
 */
using System.Net.Sockets;
using System.Windows.Forms;

public class NodeInfo {
    public int X1, Y1, X2, Y2;
    /// <summary>
    /// Integer division truncates, so X1=1, X2=4 gives CX=2.
    /// </summary>
    public int CX { get { return (X1 + X2) / 2; } }
    public int CY { get { return (Y1 + Y2) / 2; } }
    public string Text = "";
    public string Desc = "";
    public string Id = "";
}

public class DeviceConfig {
    public bool AutoEnter = true;
    public bool EnableFreeListen = true;
    public bool EnableLossless = true;
    public int TargetDays = 7;
    public int IntervalSec = 5;
    public bool UseBuiltinPreview = false;
    /// <summary>
    /// Copies all six fields into a new instance, so edits to the copy leave this one unchanged.
    /// </summary>
    public DeviceConfig Clone() {
        return new DeviceConfig {
            AutoEnter = AutoEnter, EnableFreeListen = EnableFreeListen, EnableLossless = EnableLossless,
            TargetDays = TargetDays, IntervalSec = IntervalSec, UseBuiltinPreview = UseBuiltinPreview
        };
    }
}
