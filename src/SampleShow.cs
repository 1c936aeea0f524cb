/*
 * A named demonstration show with a description, a duration and its clip list.
 */
using System.Collections.Generic;

namespace WelraRen;

public class SampleShow
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public double Duration { get; set; }
    public List<Clip> Clips { get; set; } = [];
}
