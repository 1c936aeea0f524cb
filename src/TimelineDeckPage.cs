/*
 * A named timeline page holding its own clips, cues, markers and a frame buffer of
 * DmxUsb.UniverseSize bytes.
 */
using System.Collections.Generic;

namespace WelraRen;

public class TimelineDeckPage
{
    public string Name { get; set; } = "Timeline";
    public List<Clip> Clips { get; set; } = [];
    public List<Cue> Cues { get; set; } = [];
    public List<SceneMarker> Markers { get; set; } = [];
    public byte[] Frame { get; set; } = new byte[DmxUsb.UniverseSize];
}
