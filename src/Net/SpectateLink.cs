using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace LCF.Net;

/// <summary>
/// Direct P2P channel to the other players of a match for the spectate data,
/// over Steam relay sockets. Of each pair the lower steam-id dials; once
/// connected the dialer sends a hello (its steam-id + match key) that
/// identifies it on the accepting side when the transport gives no identity.
/// </summary>
public sealed class SpectateLink
{
    /// <summary>Virtual port, fixed so every client shares one listen
    /// socket.</summary>
    public const int VirtualPort = 77;

    /// <summary>Largest payload handed to OnData; bigger messages are dropped.</summary>
    public const int MaxMessage = 1150;

    /// <summary>Called on the main thread with (sender, payload, length).
    /// The payload buffer is reused - copy before keeping it.</summary>
    public System.Action<ulong, byte[], int> OnData;

    /// <summary>First byte of the hello a dialer sends once connected.</summary>
    private const byte Hello = 0x7E;

    /// <summary>
    /// 17 bytes: the sentinel, then two 64-bit values written low byte first.
    /// </summary>
    private const int HelloSize = 1 + 8 + 8; // sentinel + player steam64 + match key

    /// <summary>A dial that is not up after this long is dropped.</summary>
    private const float DialTimeout = 15f;
    /// <summary>Cap on inbound connections waiting for their hello, and how
    /// long one may wait before it is closed.</summary>
    private const int MaxPending = 16;
    private const float PendingTimeout = 8f;

    public bool IsOpen { get; private set; }

    private readonly Dictionary<ulong, Peer> _peers = new();

    private readonly Dictionary<uint, ulong> _incoming = new();
    private readonly byte[] _rx = new byte[MaxMessage];

    /// <summary>Inbound connections waiting for their hello, closed if
    /// it never comes.</summary>
    private readonly Dictionary<uint, float> _pending = new();
    /// <summary>The waiting connection per pending id (closing needs it).</summary>
    private readonly Dictionary<uint, Connection> _pendingConn = new();
    private readonly List<uint> _expired = new();
    private readonly byte[] _hello = new byte[HelloSize];
    private Listener _listener;
    private ulong _me;
    private ulong _key;

    /// <summary>The dialer is the lower steam-id, so a pair converges on one
    /// connection instead of racing two crossing ones.</summary>
    public void Open(ulong me, IEnumerable<ulong> others, ulong key)
    {
        // Reopening tears down every socket and peer of the previous match first, so nothing
        // carries over.
        Close();
        _me = me;
        _key = key;
        // A zero own id leaves the link closed: IsOpen stays false, and Tick, Send and Connected
        // do nothing.
        if (me == 0) return;

        foreach (ulong id in others)
            if (id != 0 && id != me) _peers[id] = new Peer { Id = id };

        // A relay init failure is only logged; the listen socket is still created.
        try { SteamNetworkingUtils.InitRelayNetworkAccess(); }
        catch (Exception e) { Plugin.Log.LogWarning($"LCF spectate: relay init failed: {e.Message}"); }

        _listener = SteamNetworkingSockets.CreateRelaySocket<Listener>(VirtualPort);
        _listener.Link = this;
        IsOpen = true;
    }

    /// <summary>Match membership changed under the open socket (live seating).</summary>
    public void AddPeer(ulong id)
    {
        if (!IsOpen || id == 0 || id == _me || _peers.ContainsKey(id)) return;
        _peers[id] = new Peer { Id = id };
    }

    public void Close()
    {
        IsOpen = false;
        foreach (Peer p in _peers.Values)
        {
            // Link is cleared before closing so a disconnect raised by the close cannot reach
            // OutState and re-arm a dial.
            if (p.Out != null) { p.Out.Link = null; SafeClose(p.Out); }
            if (p.InUp) { try { p.In.Close(false, 0, "LCF: match over"); } catch { } }
        }
        _peers.Clear();
        _incoming.Clear();
        _pending.Clear();
        _pendingConn.Clear();
        if (_listener != null)
        {
            // Cleared first so callbacks from the closing listener no longer reach this link.
            _listener.Link = null;
            try { _listener.Close(); } catch { }
            _listener = null;
        }
    }

    public void Tick()
    {
        if (!IsOpen) return;
        // Socket callbacks run from these Receive calls, so OnData fires on whatever thread calls
        // Tick.
        _listener?.Receive();
        float now = Time.realtimeSinceStartup;
        if (_pending.Count > 0)
        {
            // Expired ids are gathered first because _pending cannot change while it is being
            // enumerated.
            _expired.Clear();
            foreach (KeyValuePair<uint, float> kv in _pending)
                if (kv.Value < now) _expired.Add(kv.Key);
            foreach (uint id in _expired)
            {
                if (_pendingConn.TryGetValue(id, out Connection c)) { try { c.Close(false, 0, "LCF: no hello"); } catch { } }
                _pending.Remove(id);
                _pendingConn.Remove(id);
            }
        }
        foreach (Peer p in _peers.Values)
        {
            if (p.Out != null)
            {
                p.Out.Receive();
                // A dial that neither answers nor dies raises no callback -
                // without this the backoff never arms.
                if (!p.OutUp && now > p.DialedAt + DialTimeout)
                {
                    ConnectionManager dead = p.Out;
                    p.Out = null;
                    SafeClose(dead);
                }
            }
            else if (_me < p.Id && !p.InUp && now >= p.NextDialAt)
                Dial(p, now);
        }
    }

    /// <summary>True while a P2P connection to THIS peer is open (either
    /// direction) - the caller's cue to skip the relay fallback for it.</summary>
    public bool Connected(ulong id) =>
        IsOpen && _peers.TryGetValue(id, out Peer p) && (p.OutUp || p.InUp);

    public bool Send(ulong to, byte[] data, int length, bool reliable)
    {
        if (!IsOpen || !_peers.TryGetValue(to, out Peer p)) return false;
        SendType type = SendType.NoNagle
            | (reliable ? SendType.Reliable : SendType.Unreliable);
        // With both directions up, the outbound connection carries the traffic.
        if (p.OutUp && p.Out != null)
            return p.Out.Connection.SendMessage(data, 0, length, type) == Result.OK;
        if (p.InUp)
            return p.In.SendMessage(data, 0, length, type) == Result.OK;
        return false;
    }

    private void Dial(Peer p, float now)
    {
        p.DialedAt = now;
        // Example with Backoff 1 and a dial at t=0: the next dial is due no earlier than t=16 and
        // Backoff becomes 2. Later dials add 2, 4, 8 and 16, then at most 30.
        p.NextDialAt = now + DialTimeout + p.Backoff;
        p.Backoff = Mathf.Min(p.Backoff * 2f, 30f);
        Plugin.Log.LogInfo($"LCF spectate link: dialing {p.Id}");
        Dialer c = SteamNetworkingSockets.ConnectRelay<Dialer>(new SteamId { Value = p.Id }, VirtualPort);
        c.Link = this;
        c.Peer = p.Id;
        p.Out = c;
        p.OutUp = false;
    }

    private static void SafeClose(ConnectionManager c)
    {
        try { c.Close(); } catch { }
    }

    private bool Accepts(ulong id)
    {
        return IsOpen && id != 0 && _peers.ContainsKey(id);
    }

    private void OutState(Dialer d, bool up, string why = null)
    {
        // A dial superseded by the inbound side may still unwind late.
        if (!_peers.TryGetValue(d.Peer, out Peer p) || p.Out != d)
        {
            if (!up) SafeClose(d);
            return;
        }
        if (up)
        {
            p.OutUp = true;
            // A successful connection resets the backoff so that a later drop retries quickly.
            p.Backoff = 1f;
            Plugin.Log.LogInfo($"LCF spectate link: connected to {p.Id} (we dialed)");
            // The hello tells the accepting side who we are and which match
            // we belong to.
            _hello[0] = Hello;
            for (int i = 0; i < 8; i++)
            {
                // Byte i holds bits 8i to 8i+7, so 0x0102 is written as 0x02 then 0x01. DeliverIn
                // reads it back the same way.
                _hello[1 + i] = (byte)(_me >> 8 * i);
                _hello[9 + i] = (byte)(_key >> 8 * i);
            }
            try
            {
                d.Connection.SendMessage(_hello, 0, HelloSize,
                    SendType.Reliable | SendType.NoNagle);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"LCF spectate link: hello failed: {e.Message}"); }
            return;
        }
        Plugin.Log.LogInfo($"LCF spectate link: connection to {p.Id} closed ({why ?? "?"})"
            + (p.OutUp ? "" : " before it was up"));
        p.OutUp = false;
        p.Out = null;
        SafeClose(d);
        // Backoff was already doubled when this dial began, so the retry waits that larger value.
        p.NextDialAt = Time.realtimeSinceStartup + p.Backoff;
    }

    /// <summary>For the status UI: one line naming what this client is doing
    /// about the route to THIS peer (connected / connecting / waiting to dial /
    /// waiting for their call).</summary>
    public string Describe(ulong id)
    {
        if (!IsOpen) return "link closed";
        if (!_peers.TryGetValue(id, out Peer p)) return "not a player of this match";
        if (p.OutUp || p.InUp) return "connected";
        if (p.Out != null) return "connecting";
        return _me < id ? "waiting to dial" : "waiting for their call";
    }

    /// <summary>Holds an inbound connection until its hello proves identity;
    /// returns false when the wait list is full.</summary>
    private bool Hold(Connection c)
    {
        // Once 16 calls are waiting, a new unidentified call is refused instead of held.
        if (!IsOpen || _pending.Count >= MaxPending) return false;
        _pending[c.Id] = Time.realtimeSinceStartup + PendingTimeout;
        _pendingConn[c.Id] = c;
        return true;
    }

    private void InDown(Connection c)
    {
        _pending.Remove(c.Id);
        _pendingConn.Remove(c.Id);
        if (!_incoming.TryGetValue(c.Id, out ulong id)) return;
        _incoming.Remove(c.Id);
        // Only the peer's current inbound connection clears InUp. An older connection that closes
        // late leaves the newer one marked up.
        if (_peers.TryGetValue(id, out Peer p) && p.InUp && p.In.Id == c.Id)
            p.InUp = false;
    }

    private void DeliverIn(Connection c, IntPtr data, int size)
    {
        if (_incoming.TryGetValue(c.Id, out ulong id))
        {
            // A call the transport identified still gets the dialer's hello, which is no payload.
            if (size != HelloSize || data == IntPtr.Zero || Marshal.ReadByte(data) != Hello)
                Deliver(id, data, size);
            return;
        }
        // Connections that are neither identified nor waiting for a hello are ignored without
        // being closed.
        if (!_pending.ContainsKey(c.Id)) return; // not ours and not waiting

        ulong from = 0;
        ulong key = 0;
        // Anything but exactly 17 bytes fails the hello, as do a zero size and a null pointer.
        bool ok = size == HelloSize && data != IntPtr.Zero;
        if (ok)
        {
            Marshal.Copy(data, _hello, 0, HelloSize);
            ok = _hello[0] == Hello;
            for (int i = 0; i < 8; i++)
            {
                from |= (ulong)_hello[1 + i] << 8 * i;
                key |= (ulong)_hello[9 + i] << 8 * i;
            }
        }
        // The wait ends on the first message, so a caller gets a single hello attempt.
        _pending.Remove(c.Id);
        _pendingConn.Remove(c.Id);
        if (!ok || key != _key || !Accepts(from))
        {
            // A malformed hello is also reported as "wrong match".
            string reason = ok && key == _key ? "not a player or spectator of this match" : "wrong match";
            Plugin.Log.LogInfo($"LCF spectate link: refused a call (hello from {from}: {reason})");
            try { c.Close(false, 0, "LCF: not in this match"); } catch { }
            return;
        }
        InUp(c, from);
    }

    private void InUp(Connection c, ulong id)
    {
        if (!_peers.TryGetValue(id, out Peer p))
        {
            try { c.Close(false, 0, "LCF: not in this match"); } catch { }
            return;
        }
        _incoming[c.Id] = id;
        p.In = c;
        p.InUp = true;
        Plugin.Log.LogInfo($"LCF spectate link: connected to {id} (they dialed)");
    }

    private void Deliver(ulong from, IntPtr data, int size)
    {
        if (!IsOpen || size <= 0 || size > MaxMessage || data == IntPtr.Zero) return;
        // _rx is shared by all senders and is overwritten by the next message.
        Marshal.Copy(data, _rx, 0, size);
        // A throwing handler is logged here, so the exception does not propagate into the socket's
        // Receive.
        try { OnData?.Invoke(from, _rx, size); }
        catch (Exception e) { Plugin.Log.LogWarning($"LCF spectate: packet handler failed: {e.Message}"); }
    }

    /// <summary>One reliable connection per peer, either direction.</summary>
    private sealed class Peer
    {
        public ulong Id;
        public Dialer Out;
        public bool OutUp;
        public Connection In;
        public bool InUp;
        public float DialedAt;
        public float NextDialAt;
        public float Backoff = 1f;
    }

    /// <summary>Accepts the peers' dials; a call without a steam identity
    /// waits for its hello.</summary>
    private sealed class Listener : SocketManager
    {
        public SpectateLink Link;

        public override void OnConnecting(Connection connection, ConnectionInfo info)
        {
            // The transport identity, or 0 when it does not name a steam-id.
            ulong from = info.Identity.IsSteamId ? info.Identity.SteamId.Value : 0;
            // A nonzero id can be checked right away; an unidentified call
            // is held until its hello arrives.
            if (Link == null || (from != 0 && !Link.Accepts(from))
                || (from == 0 && !Link.Hold(connection)))
            {
                Plugin.Log.LogInfo($"LCF spectate link: refused a call from {from}");
                try { connection.Close(false, 0, "LCF: not in this match"); } catch { }
                // Returning without the base call leaves the call unaccepted; the connection is
                // also dropped from the manager's Connecting list.
                Connecting.Remove(connection);
                return;
            }
            base.OnConnecting(connection, info);
        }

        public override void OnConnected(Connection connection, ConnectionInfo info)
        {
            base.OnConnected(connection, info);
            ulong from = info.Identity.IsSteamId ? info.Identity.SteamId.Value : 0;
            // Unidentified calls stay pending here. They go up only in DeliverIn, after a valid
            // hello.
            if (from != 0) Link?.InUp(connection, from);
        }

        public override void OnDisconnected(Connection connection, ConnectionInfo info)
        {
            base.OnDisconnected(connection, info);
            Link?.InDown(connection);
        }

        public override void OnMessage(Connection connection, NetIdentity identity,
            IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
            Link?.DeliverIn(connection, data, size);
        }
    }

    private sealed class Dialer : ConnectionManager
    {
        public SpectateLink Link;
        public ulong Peer;

        public override void OnConnected(ConnectionInfo info)
        {
            base.OnConnected(info);
            Link?.OutState(this, true);
        }

        public override void OnDisconnected(ConnectionInfo info)
        {
            base.OnDisconnected(info);
            string why;
            // Reading the connection info can throw at this point, so the reason falls back to
            // "?".
            try { why = $"{info.State}, {info.EndReason}"; }
            catch { why = "?"; }
            Link?.OutState(this, false, why);
        }

        public override void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
            // Messages on a dial are credited to the dialed peer without a hello check.
            Link?.Deliver(Peer, data, size);
        }
    }
}
