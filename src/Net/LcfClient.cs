using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LCF.UI;
using Steamworks;

namespace LCF.Net
{
    /// <summary>
    /// Persistent, auto-reconnecting websocket to the LCF server. All callbacks are marshalled back
    /// to the main thread via a queue drained in Tick(), so message handlers can touch Unity API.
    ///
    /// Auth: the hello carries a Steam session ticket, hex-encoded, for the server to verify.
    /// The ticket is requested async and bounded by a deadline; if that fails or times out we
    /// fall back to a synchronous ticket.
    /// </summary>
    public class LcfClient
    {
        /// <summary>
        /// Disconnected -&gt; Connecting -&gt; Connected (socket open) -&gt; Authenticated
        /// (welcome). A close or a failed connect returns to Disconnected.
        /// </summary>
        public enum State { Disconnected, Connecting, Connected, Authenticated }

        public State Status { get; private set; } = State.Disconnected;
        public string LastError { get; private set; }

        public event Action<string, JObject> OnMessage;   // (type, whole message)
        public event Action OnAuthenticated;
        public event Action OnDisconnected;

        private WebSocket _ws;
        private readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        /// <summary>
        /// Reconnect delay in seconds. It is reset to 2 on every successful open.
        /// </summary>
        private float _backoff = 2f;
        private float _nextConnectAt;
        private float _nextPingAt;
        private string _steamId;
        private string _name;

        // Two-phase handshake: _helloWs is set once the socket opens, the hello is sent as soon as
        // the ticket request completes or times out.
        private WebSocket _helloWs;
        private Task<Steamworks.AuthTicket> _ticketTask;
        private float _ticketDeadline;

        // our resolved profile as sent by the server (null until welcome)
        public Profile Me { get; set; }
        public System.Collections.Generic.List<string> Moons { get; private set; }
        public int? RankedVersion { get; private set; }   // server's ranked-balance version (welcome)

        /// <summary>
        /// Returns 0 when the network manager doesn't exist yet or reading it throws.
        /// </summary>
        public static int GameVersion
        {
            get
            {
                try { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.gameVersionNum : 0; }
                catch { return 0; }
            }
        }

        /// <summary>Message types dropped while the current match is a layout match.</summary>
        private static readonly string[] LayoutLocal =
        {
            "ready", "forfeit", "score", "death", "health", "hurt", "landed", "finished", "violation", "chat"
        };

        /// <summary>Message types dropped while spectating.</summary>
        private static readonly string[] SpectatorLocal =
        {
            "ready", "forfeit", "score", "death", "health", "hurt", "landed", "finished", "violation"
        };

        /// <summary>Message types dropped while a ranked handoff is in progress.</summary>
        private static readonly string[] HandoffLocal =
        {
            "ready", "forfeit", "score", "death", "health", "hurt", "landed", "finished", "violation", "chat",
            "party_unwatch", "party_lobby", "augment_pick", "vote_moon", "ban_select", "ban_tool", "seed_reroll"
        };

        public bool Ready => Status == State.Authenticated;

        public void SetIdentity(string steamId, string name)
        {
            _steamId = steamId;
            _name = name;
        }

        /// <summary>
        /// Until this is set, Tick only drains the inbox and never connects.
        /// </summary>
        public bool HasIdentity => !string.IsNullOrEmpty(_steamId);

        /// <summary>Steam isn't up yet; keep retrying.</summary>
        public void SetUnavailable(string reason)
        {
            LastError = reason;
            Plugin.Log.LogWarning(reason);
        }

        public void Tick()
        {
            // Draining first lets open and close callbacks update Status before this frame's
            // reconnect and ping decisions. Each handler's exception is isolated.
            while (_inbox.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception e) { Plugin.Log.LogError($"LCF message handler error: {e}"); }
            }

            if (!HasIdentity)
                return;

            // realtimeSinceStartup keeps the backoff and the pings unaffected by Time.timeScale.
            if (Status == State.Disconnected && Time.realtimeSinceStartup >= _nextConnectAt)
                Connect();

            if (_helloWs != null)
                TickTicket();

            if (Status == State.Authenticated && Time.realtimeSinceStartup >= _nextPingAt)
            {
                // Pings every 15 seconds, and only while authenticated.
                _nextPingAt = Time.realtimeSinceStartup + 15f;
                Send(new { t = "ping" });
            }
        }

        /// <summary>Close the current socket and reconnect on the next Tick (switching servers).</summary>
        public void Reconnect()
        {
            // A zero delay connects on the very next Tick, and the backoff starts over.
            Close();
            _nextConnectAt = 0f;
            _backoff = 2f;
        }

        private void Connect()
        {
            Status = State.Connecting;
            var url = Plugin.ServerUrl.Value;
            try
            {
                var ws = new WebSocket(url);
                if (url.StartsWith("wss", StringComparison.OrdinalIgnoreCase))
                    ws.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                // Discards websocket-sharp's own log output.
                ws.Log.Output = (d, s) => { };

                // These events fire off the main thread, hence the queue. Each handler captures
                // its own socket, so callbacks from a replaced socket fail the ws != _ws checks.
                ws.OnOpen += (s, e) => _inbox.Enqueue(() => HandleOpen(ws));
                // Binary frames are ignored.
                ws.OnMessage += (s, e) => { if (!e.IsText) return; var t = e.Data; _inbox.Enqueue(() => HandleText(ws, t)); };
                ws.OnError += (s, e) => _inbox.Enqueue(() => { LastError = e.Message; });
                ws.OnClose += (s, e) => _inbox.Enqueue(() => HandleClose(ws, e.Reason));

                // Set before ConnectAsync, so HandleOpen's comparison sees this socket.
                _ws = ws;
                ws.ConnectAsync();
            }
            catch (Exception e)
            {
                LastError = e.Message;
                ScheduleReconnect();
            }
        }

        private void HandleOpen(WebSocket ws)
        {
            // Ignores callbacks from a socket that Close or a later Connect has replaced.
            if (ws != _ws) return;
            Status = State.Connected;
            _backoff = 2f;
            // Releases the previous connection's ticket before requesting a new one.
            CancelTicket();

            // Request the Steam auth ticket asynchronously so the call doesn't block the main
            // thread, and then send hello as soon as it's ready (or after the deadline).
            _helloWs = ws;
            _ticketTask = null;
            // This deadline is the same 10 seconds passed as the async timeout.
            _ticketDeadline = Time.realtimeSinceStartup + 10f;
            try { if (SteamClient.IsValid) _ticketTask = SteamUser.GetAuthSessionTicketAsync(10.0); }
            catch (Exception e) { Plugin.Log.LogWarning($"Steam auth ticket request failed: {e.Message}"); _ticketTask = null; }

            // No async ticket request: send hello right away.
            if (_ticketTask == null)
                SendHello(TicketSync());

        }

        /// <summary>Send hello once the async ticket is resolved or the deadline expires.</summary>
        private void TickTicket()
        {
            // The socket changed since it opened, so the pending hello is abandoned.
            if (_helloWs != _ws) { _helloWs = null; _ticketTask = null; return; }

            if (_ticketTask == null) { SendHello(TicketSync()); return; }   // no async ticket available
            if (_ticketTask.IsCompleted)
            {
                AuthTicket ticket = null;
                // A faulted or cancelled task leaves the ticket null, which falls back to a
                // synchronous ticket.
                try { if (!_ticketTask.IsFaulted && !_ticketTask.IsCanceled) ticket = _ticketTask.Result; }
                catch (Exception e) { Plugin.Log.LogWarning($"Steam auth ticket failed: {e.Message}"); }
                _ticketTask = null;
                SendHello(ticket ?? TicketSync());
            }
            else if (Time.realtimeSinceStartup > _ticketDeadline)
            {
                // Don't let a slow Steam call hang the hello - fall back to a synchronous ticket.
                Plugin.Log.LogWarning("Steam auth ticket timed out; using a synchronous ticket.");
                _ticketTask = null;
                SendHello(TicketSync());
            }
        }

        private static AuthTicket TicketSync()
        {
            try { return SteamClient.IsValid ? SteamUser.GetAuthSessionTicket() : null; }
            catch (Exception e) { Plugin.Log.LogWarning($"Steam auth ticket (sync) failed: {e.Message}"); return null; }
        }

        // Live Steam auth ticket, cancelled when its connection ends or the server welcomes us.
        private AuthTicket _ticket;

        private void SendHello(AuthTicket ticket)
        {
            var ws = _helloWs;
            _helloWs = null;
            // This hello can never be sent, so the ticket is cancelled to release it.
            if (ws == null || ws != _ws) { ticket?.Cancel(); return; }
            // Kept so it can be cancelled on close or on welcome.
            _ticket = ticket;

            string ticketHex = "";
            if (ticket?.Data != null && ticket.Data.Length > 0)
                ticketHex = BitConverter.ToString(ticket.Data).Replace("-", "").ToLowerInvariant();
            else
                Plugin.Log.LogWarning("No Steam auth ticket available; the server will refuse the login unless it runs in dev mode.");

            // "t" must stay the first property of every message, because Send's drop checks match
            // the serialized prefix {"t":"type". The version 10 here matches the protocol check in
            // HandleText.
            Send(new
            {
                t = "hello",
                steam_id = _steamId,
                name = _name,
                version = Proto.Version,
                ticket = ticketHex,
                integrity = Integrity.Snapshot(),
                game_version = GameVersion
            });
        }

        private void CancelTicket()
        {
            var t = _ticket;
            _ticket = null;
            if (t == null) return;
            try { t.Cancel(); }
            catch {}
        }

        /// <summary>
        /// OnDisconnected fires only when an authenticated session ends. A failure during the
        /// handshake just reschedules.
        /// </summary>
        private void HandleClose(WebSocket ws, string reason)
        {
            if (ws != _ws) return;
            var was = Status;
            Status = State.Disconnected;
            _helloWs = null;
            _ticketTask = null;
            CancelTicket();
            if (!string.IsNullOrEmpty(reason)) LastError = reason;
            ScheduleReconnect();
            if (was == State.Authenticated) OnDisconnected?.Invoke();
        }

        private void ScheduleReconnect()
        {
            Status = State.Disconnected;
            // With repeated failures the delay runs 2, 3.2, 5.12, 8.19, 13.1, then is capped at 20
            // seconds.
            _nextConnectAt = Time.realtimeSinceStartup + _backoff;
            _backoff = Mathf.Min(_backoff * 1.6f, 20f);
        }

        private void HandleText(WebSocket ws, string text)
        {
            if (ws != _ws) return;

            JObject msg;
            // Text that isn't JSON is silently ignored.
            try { msg = JObject.Parse(text); } catch { return; }
            var type = (string)msg["t"];

            if (type == "welcome")
            {
                CancelTicket();
                Me = msg["profile"]?.ToObject<Profile>();
                Moons = msg["moons"]?.ToObject<System.Collections.Generic.List<string>>();
                // A missing integrity_ok is treated as passing.
                IntegrityOk = (bool?)msg["integrity_ok"] ?? true;
                RankedVersion = (int?)msg["ranked_version"];
                HiddenEvents = msg["hidden_events"]?.ToObject<System.Collections.Generic.List<string>>()
                               ?? new System.Collections.Generic.List<string>();
                IntegrityIssues = msg["integrity_issues"]?.ToObject<string[]>() ?? new string[0];
                Status = State.Authenticated;
                LastError = null;
                var proto = (int?)msg["protocol"] ?? 0;
                // A protocol mismatch only warns. Status stays Authenticated.
                if (proto != Proto.Version)
                {
                    LastError = proto < Proto.Version
                        ? $"LCF server is outdated (protocol {proto}, mod {Proto.Version})."
                        : $"LCF mod is outdated (protocol {Proto.Version}, server {proto}). Please update the mod.";
                    Plugin.Log.LogWarning(LastError);
                }
                // The integrity message overwrites any protocol message in LastError.
                if (!IntegrityOk)
                {
                    LastError = "Ranked and mod-locked rooms are unavailable with your current mods.";
                    Plugin.Log.LogWarning(LastError + " " + string.Join("; ", IntegrityIssues));
                }
                else if (IntegrityIssues.Length > 0)
                    Plugin.Log.LogWarning("LCF integrity warnings: " + string.Join("; ", IntegrityIssues));
                OnAuthenticated?.Invoke();
            }
            else if (type == "error")
            {
                LastError = (string)msg["message"];
                Plugin.Log.LogWarning("LCF server: " + LastError);
                if (Status != State.Authenticated)
                {
                    CancelTicket();
                    // Takes effect at the next ScheduleReconnect, so a retry after a rejection
                    // waits at least 10 seconds.
                    _backoff = Mathf.Max(_backoff, 10f);   // don't hammer on rejection
                }
            }

            // Every parsed message, welcome and error included, is passed on after internal
            // handling.
            OnMessage?.Invoke(type, msg);
        }

        public void Send(object msg)
        {
            var ws = _ws;
            // Messages are dropped, not queued, while the socket isn't open.
            if (ws == null || ws.ReadyState != WebSocketState.Open) return;
            string json;
            // The drop filters below test the serialized text, so they only catch messages whose
            // first property is "t".
            try { json = JsonConvert.SerializeObject(msg); } catch (Exception e) { Plugin.Log.LogWarning($"LCF send failed: {e.Message}"); return; }

            // During a ranked handoff, room messages are stale and dropped.
            if (Core.I?.RankedSwitching ?? false)
                foreach (var type in HandoffLocal)
                    if (json.StartsWith("{\"t\":\"" + type + "\""))
                        return;

            // Room messages are dropped while the current match is a layout match.
            if (Core.I?.Match?.IsLayout ?? false)
                foreach (var type in LayoutLocal)
                    if (json.StartsWith("{\"t\":\"" + type + "\""))
                        return;

            // Room messages are dropped while spectating.
            if (Core.I?.Match?.IsSpectator ?? false)
                foreach (var type in SpectatorLocal)
                    if (json.StartsWith("{\"t\":\"" + type + "\""))
                        return;

            // A failed send is only logged, never retried.
            try { ws.SendAsync(json, null); }
            catch (Exception e) { Plugin.Log.LogWarning($"LCF send failed: {e.Message}"); }
        }

        public void Close()
        {
            var ws = _ws;
            // Cleared first, so the closing socket's callbacks are ignored. OnDisconnected is
            // therefore not raised on this path.
            _ws = null;
            _helloWs = null;
            _ticketTask = null;
            CancelTicket();
            Status = State.Disconnected;
            if (ws != null)
            {
                try { ws.CloseAsync(); } catch {}
            }
        }

        /// <summary>
        /// Stays true until a welcome reports otherwise.
        /// </summary>
        public bool IntegrityOk { get; private set; } = true;
        public System.Collections.Generic.List<string> HiddenEvents { get; private set; } = new System.Collections.Generic.List<string>();
        public string[] IntegrityIssues { get; private set; } = new string[0];
    }
}
