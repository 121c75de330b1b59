using System.Diagnostics;

namespace GrandeurLink.Core;

/// <summary>
/// Holds the newest pending JPEG. In acknowledged mode frames are numbered from 1 and at most two
/// wait for their acknowledgement; otherwise a frame leaves with id 0. Callers hold the lock.
/// </summary>
public sealed class VideoFrameWindow
{
    private readonly Queue<long> _unacknowledgedSince = new();
    private byte[]? _pending;
    private long _lastSent, _lastAcknowledged;

    public bool HasTimedOut =>
        _unacknowledgedSince.Count > 0 && Stopwatch.GetElapsedTime(_unacknowledgedSince.Peek()) >= TimeSpan.FromSeconds(10);

    public void Offer(byte[] jpeg) => _pending = jpeg;

    public void DiscardPending() => _pending = null;

    public (long Id, byte[] Jpeg)? Take(bool acknowledged)
    {
        if (_pending is not { } jpeg || (acknowledged && _unacknowledgedSince.Count >= 2)) return null;
        _pending = null;
        if (!acknowledged) return (0, jpeg);
        _unacknowledgedSince.Enqueue(Stopwatch.GetTimestamp());
        return (++_lastSent, jpeg);
    }

    /// <summary>Settles every frame up to id; an id never sent is a protocol error.</summary>
    public void Acknowledge(long id)
    {
        if (id > _lastSent) throw new ProtocolException("Acknowledged a frame that was never sent.");
        for (; _lastAcknowledged < id; _lastAcknowledged++) _unacknowledgedSince.Dequeue();
    }
}
