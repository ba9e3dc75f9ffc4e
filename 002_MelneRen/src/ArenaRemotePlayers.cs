/*
 * Keeps one remote-input bridge per connected guest session, keyed by session id. Sync reconciles
 * that set with the connected list and forwards the list to the local input. Receive routes each
 * remote event to its session's bridge, and ResetMotion and Advance are passed on to every bridge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class ArenaRemotePlayers
{
    internal IEnumerable<ArenaRemoteLocalBridge> Streams { get { return streams.Values; } }

    /// <summary>
    /// Ids that have left first get their cursor restored and are unbound, which sends
    /// device-removal events. New nonzero ids get a fresh bridge. Id 0 is never tracked.
    /// </summary>
    internal void Sync(uint[] connected, ArenaLocalInput input, Action<uint> restoreCursor)
    {
        var ids = new HashSet<uint>(connected.Where(id => id != 0));
        foreach (uint id in streams.Keys.Where(id => !ids.Contains(id)).ToArray())
        {
            restoreCursor(id);
            streams[id].Bind(0, input);
            streams.Remove(id);
        }
        foreach (uint id in connected)
            if (id != 0 && !streams.ContainsKey(id))
            {
                var stream = new ArenaRemoteLocalBridge();
                stream.Bind(id, input);
                streams.Add(id, stream);
            }
        // Receives the unfiltered list, including any zero entries.
        input.RemoteRoster(connected);
    }

    internal void Receive(ArenaRemoteEvent value, ArenaLocalInput input, int width, int height)
    {
        // Events for sessions without a bridge are silently ignored.
        if (streams.TryGetValue(value.Session, out ArenaRemoteLocalBridge stream))
            stream.Receive(value, input, width, height);
    }

    internal void ResetMotion()
    {
        foreach (var stream in streams.Values) stream.ResetMotion();
    }

    internal void Advance(float dt)
    {
        foreach (var stream in streams.Values) stream.Advance(dt);
    }

    /// <summary>
    /// Returns the index of the seat whose Guest is this id, or -1 if none is.
    /// </summary>
    internal int Side(uint id, ArenaLocalInput input)
    {
        return Array.FindIndex(input.Seats, s => s.Guest == id);
    }
    private readonly Dictionary<uint, ArenaRemoteLocalBridge> streams = new Dictionary<uint, ArenaRemoteLocalBridge>();
}
