/*
 * Data classes with defaults. A Fixture gets a new random Guid, start address 1 and pan/tilt
 * limits of 0–100. A Cue holds start, fade and hold times plus its own zeroed frame.
 */
namespace WelraRen;

public class Fixture
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double StageYaw { get; set; }
    public bool? StageSuspended { get; set; }
    public int? MotionSpeedDmx { get; set; }
    public double? StageX { get; set; }
    public double? StageY { get; set; }
    public double? StageZ { get; set; }
    public string StageMount { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public string Profile { get; set; } = "";
    public int Address { get; set; } = 1;
    public string[] Roles { get; set; } = Array.Empty<string>();
    public bool InvertPan { get; set; }
    public bool InvertTilt { get; set; }
    public double PanMin { get; set; }
    public double PanMax { get; set; } = 100;
    public double TiltMin { get; set; }
    public double TiltMax { get; set; } = 100;
    /// <summary>
    /// Pads the address to three digits and counts the roles as channels. For example, address 7
    /// with 12 roles shows "007  Name  (12CH)  Group".
    /// </summary>
    public override string ToString()=>$"{Address:000}  {Name}  ({Roles.Length}CH)  {Group}";
}
public class Cue
{
    public string Name { get; set; } = "Cue";
    public double Start { get; set; }
    public double Fade { get; set; } = 1;
    public double Hold { get; set; } = 5;
    /// <summary>
    /// The frame is 512 bytes with no start-code slot, the same size DmxUsb.Publish requires.
    /// </summary>
    public byte[] Frame { get; set; } = new byte[DmxUsb.UniverseSize];
    public override string ToString()=>$"{Start:0.0}s   {Name}   Fade {Fade:0.0}s / Hold {Hold:0.0}s";
}
