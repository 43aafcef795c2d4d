// Stand-in for Steamworks (Facepunch.Steamworks): plain state for the plug-in's code; not the real Steam client.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;
        public override string ToString() => Value.ToString();
    }

    public enum Result { OK = 1 }

    public static class SteamClient
    {
        // Stand-in: the identity is set by the example or a test.
        public static SteamId SteamId { get; set; }
        public static string Name { get; set; }
        /// <summary>
        /// Here valid means only that a nonzero id was set; in Facepunch.Steamworks it reports
        /// whether the Steam client was initialised.
        /// </summary>
        public static bool IsValid => SteamId.Value != 0;
    }

    public class AuthTicket
    {
        public byte[] Data;

        public void Cancel() { Data = null; }
    }

    public static class SteamUser
    {
        private static readonly Random Rng = new Random();

        public static AuthTicket GetAuthSessionTicket()
        {
            var data = new byte[16];
            lock (Rng) Rng.NextBytes(data);
            return new AuthTicket { Data = data };
        }

        /// <summary>
        /// The timeout is ignored and the ticket is ready at once, while Facepunch.Steamworks waits
        /// up to that long for Steam to confirm the ticket.
        /// </summary>
        public static Task<AuthTicket> GetAuthSessionTicketAsync(double timeoutSeconds) => Task.FromResult(GetAuthSessionTicket());
    }

    public static class SteamFriends
    {
        // Avatars are absent.
        public static Task<Image?> GetLargeAvatarAsync(SteamId steamid) => Task.FromResult<Image?>(null);
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid) { Id = steamid; }

        // Only the local user's name is known here.
        public string Name => Id.Value == SteamClient.SteamId.Value ? SteamClient.Name : null;
    }

    public static class SteamNetworkingUtils
    {
        /// <summary>
        /// Empty here; in Facepunch.Steamworks this asks Steam to start setting up relay network
        /// access.
        /// </summary>
        public static void InitRelayNetworkAccess() { }
    }

    // Relay sockets open nothing: no connection is ever made and no callback fires unless a test calls it.
    public static class SteamNetworkingSockets
    {
        public static T CreateRelaySocket<T>(int virtualport) where T : SocketManager, new() => new T();

        public static T ConnectRelay<T>(SteamId serverId, int virtualport) where T : ConnectionManager, new() => new T();
    }

    public class SocketManager
    {
        public List<Connection> Connecting = new List<Connection>();

        public bool Close() => true;
        public void Receive() { }
        public virtual void OnConnecting(Connection connection, ConnectionInfo info) { }
        public virtual void OnConnected(Connection connection, ConnectionInfo info) { }
        public virtual void OnDisconnected(Connection connection, ConnectionInfo info) { }
        public virtual void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel) { }
    }

    public class ConnectionManager
    {
        public Connection Connection;

        public void Close() { }
        public void Receive() { }
        public virtual void OnConnected(ConnectionInfo info) { }
        public virtual void OnDisconnected(ConnectionInfo info) { }
        public virtual void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel) { }
    }
}

namespace Steamworks.Data
{
    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }

    public struct Lobby
    {
        // Per-lobby settings live here, keyed by id, as the real ones live on Steam's side.
        private sealed class State { public int MaxMembers = 4; public bool Joinable = true, Invisible; }
        private static readonly Dictionary<ulong, State> States = new Dictionary<ulong, State>();

        public SteamId Id { get; internal set; }

        private State Settings => States.TryGetValue(Id.Value, out var s) ? s : States[Id.Value] = new State();

        public int MaxMembers { get => Settings.MaxMembers; set => Settings.MaxMembers = value; }

        // Stand-in: what SetJoinable / SetInvisible last set.
        public bool Joinable => Settings.Joinable;
        public bool Invisible => Settings.Invisible;

        public bool SetJoinable(bool b) { Settings.Joinable = b; return true; }
        public bool SetInvisible() { Settings.Invisible = true; return true; }
    }

    [Flags]
    public enum SendType { Unreliable = 0, NoNagle = 1, Reliable = 8 }

    public enum ConnectionState { None = 0 }

    public enum NetConnectionEnd { Invalid = 0 }

    public struct NetIdentity
    {
        public bool IsSteamId => SteamId.Value != 0;
        public SteamId SteamId { get; set; }
    }

    public struct ConnectionInfo
    {
        public NetIdentity Identity { get; set; }
        public ConnectionState State { get; set; }
        public NetConnectionEnd EndReason { get; set; }
    }

    public struct Connection
    {
        public uint Id { get; set; }

        public bool Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection") => true;

        /// <summary>
        /// Nothing is sent and the result is always default, 0, which is not Result.OK;
        /// Facepunch.Steamworks returns what Steam reports for the send.
        /// </summary>
        public Result SendMessage(byte[] data, int offset, int length, SendType sendType = SendType.Reliable) => default;
    }
}
