/*
 * A mutable settings bag for a stage view: a camera name with yaw, pitch, position and zoom,
 * on/off display toggles, tab and page indices, an optional selected id, a list of ids, cue fade
 * and hold kept as text, and a pad point defaulting to 0.5, 0.5.
 */
using System;
using System.Collections.Generic;

namespace WelraRen;

public class StageViewState
{
    public string Camera { get; set; } = "Perspectiva";
    public double Yaw { get; set; } = 33;
    public double Pitch { get; set; } = 32;
    public double Y { get; set; } = 1;
    public double Zoom { get; set; } = 8;
    public double X { get; set; }
    public double Z { get; set; }
    public bool Labels { get; set; } = true;
    public bool Trave { get; set; }
    public bool Grid { get; set; }
    public bool Floor { get; set; }
    public bool Wide { get; set; }
    public bool Snap { get; set; }
    public bool Gizmo { get; set; } = true;
    public bool Live { get; set; } = true;
    public int Tab { get; set; }
    public Guid? Selected { get; set; }
    public int ConsolePage { get; set; }
    public int ScannerPage { get; set; }
    public bool FullUniverse { get; set; }
    public List<Guid> Programmer { get; set; } = [];
    public string Destination { get; set; } = "";
    public string CueFade { get; set; } = "1";
    public string CueHold { get; set; } = "5";
    public double PadX { get; set; } = .5;
    public double PadY { get; set; } = .5;
}
