/// <summary>
/// Tracks a one-shot deck preparation. Request succeeds only once and only while both sides are
/// ready, and Release counts only after a request. Tick returns true with Countdown 0 while both
/// sides and assets are ready and release has happened; otherwise it sets Countdown to -1. Reset
/// clears everything.
/// </summary>
internal sealed class ArenaDeckPreparation
{
    internal bool Requested { get; private set; }
    internal bool Released { get; private set; }
    internal float Countdown { get; private set; } = -1f;

    internal bool Request(bool bothReady)
    {
        if (!bothReady || Requested) return false;
        Requested = true;
        return true;
    }

    internal void Release()
    {
        if (Requested) Released = true;
    }

    internal bool Tick(bool bothReady, bool assetsReady, float dt)
    {
        if (!bothReady || !assetsReady || !Released)
        {
            Countdown = -1f;
            return false;
        }
        Countdown = 0f;
        return true;
    }

    internal void Reset()
    {
        Requested = Released = false;
        Countdown = -1f;
    }
}
