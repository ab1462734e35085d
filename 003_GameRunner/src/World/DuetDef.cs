namespace World;

/// <summary>
/// A two-person routine the cartridge declares (a handshake, a hug): the distance the pair stands
/// apart, how long it runs in seconds, the gesture each part plays, the line it is narrated with,
/// and the yaw each part turns by, in degrees.
/// </summary>
public sealed class DuetDef(string id, double span, double duration, string lead, string follow, string text,
    double leadYaw, double followYaw)
{
    public string Id { get; } = id;
    public double Span { get; } = span;
    public double Duration { get; } = duration;
    public string Lead { get; } = lead;
    public string Follow { get; } = follow;
    public string Text { get; } = text;
    public double LeadYaw { get; } = leadYaw;
    public double FollowYaw { get; } = followYaw;
}
