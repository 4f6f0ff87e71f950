/// <summary>
/// Holds a settable whole-second count and a name, which starts empty rather than null.
/// </summary>
internal class TimerCandidate
{
    public int Seconds { get; set; }
    public string Name { get; set; } = "";
}
