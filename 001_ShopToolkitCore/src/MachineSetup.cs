using System.Collections.Generic;

namespace ShopToolkit.Core;

/// <summary>
/// Everything the rules need to know about the control it will run on, entered
/// by the user rather than fetched.
/// </summary>
public sealed class MachineSetup
{
    /// <summary>
    /// Fields carry defaults, so an unedited setup describes a Fanuc lathe on system A.
    /// </summary>
    public string Name = "machine";

    /// <summary>lathe, mill, or mill-turn.</summary>
    public string Kind = "lathe";

    /// <summary>fanuc, siemens, or haas</summary>
    public string Control = "fanuc";

    /// <summary>A, B, C, or ? where it is not known yet.</summary>
    public string GCodeSystem = "A";

    public bool OlderMachine;

    /// <summary>
    /// Axis letters the user flags; cut events on them are marked in the scan.
    /// </summary>
    public List<string> ManualAxes = new List<string>();

    /// <summary>Spindle speed limit in rpm. Null when not entered.</summary>
    public double? MaxRpm;

    /// <summary>An existing folder of this control's own files.</summary>
    public string ReferenceFolder;
}
