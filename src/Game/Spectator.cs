/*
 * Streams the local player's camera pose, health, light and held item to peers who subscribed, and
 * on the watching side draws a chosen peer's view on the game's spectate camera. Update opens one
 * SpectateLink per match, polls it, runs the sender timers and the watcher's target choice and
 * subscription refresh. LateUpdate then samples the snapshot ring buffer and moves the camera.
 * Packets reach OnData through the link callback set in Awake, which records subscriptions or
 * buffers states from the current target. The viewer's lighting, weather, field of view and
 * culling mask are saved in EnterView and put back in ExitView, and Shutdown tears the whole thing
 * down between matches.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using LCF.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace LCF.Game
{
    // Live view of another player while you're dead, over the P2P SpectateLink.
    //
    // A state packet S->T (32 bytes, every 50 ms, only while someone watches and never on
    // the reliable channel):
    //   [0]=3 [1..4]=sender's clock [5..16]=camera pos f32 [17..20]=pitch,yaw *100 i16
    //   [21]=flags [22]=hp [23]=light index+1 (helmet or held flashlight) [24..25]=held item id
    //   [26..28]=item pos *50 sbyte [29..31]=item euler/1.40625
    // T renders 100 ms behind the newest snapshot, interpolating position and angles between
    // neighbouring snapshots and snapping across teleports.
    //
    // S sends nothing while nobody watches it. A watcher sends a 6-byte subscription
    // ([0]=1 [1]=2 [2..5]=match hash) every 300 ms to its current target, which keeps it for
    // 1.5 s. Requests are answered from room spectators of this match, from a duel opponent
    // who is out of lives, and from players who reported their death in the last 12 s.
    //
    // Enemy and item sweeps ride the same link while the sender is on the moon (every
    // 100 ms / 0.7 s): '4' enemies, '5' items, written and applied by SpectateGhosts.
    public class Spectator : MonoBehaviour
    {
        /// <summary>
        /// Carried in byte [1] of a subscription; OnData drops a subscribe with any other value
        /// without a log, so both sides must use the same number.
        /// </summary>
        const byte WireVersion = 2;
        /// <summary>
        /// Byte [0] of every packet is one of these, and OnData switches on it.
        /// </summary>
        const byte MsgSub = 1, MsgUnsub = 2, MsgState = 3, MsgEnemies = 4, MsgItems = 5;
        /// <summary>
        /// OnData needs at least SubSize bytes for a subscribe and StateSize bytes for a state;
        /// WriteState always returns StateSize.
        /// </summary>
        const int SubSize = 6;
        const int StateSize = 32;

        // Flags in the state packet.
        const byte FOnMoon = 1, FDead = 2, FInside = 4, FInShip = 8;

        /// <summary>
        /// Awake hooks OnData to it, OpenLink opens it once per match, and Shutdown closes it.
        /// </summary>
        readonly SpectateLink _link = new SpectateLink();
        readonly SpectateGhosts _ghosts = new SpectateGhosts();
        /// <summary>
        /// Watcher steam id mapped to the Now time at which its subscription lapses (arrival plus
        /// SubLifetime); each subscribe pushes it later and TickSender drops the entry once that
        /// time has passed.
        /// </summary>
        readonly Dictionary<ulong, float> _subs = new Dictionary<ulong, float>();
        /// <summary>
        /// Steam id mapped to the Now time of its last NoteDeath; OnData accepts that peer's
        /// subscribe for DeathGateSeconds afterwards, and Shutdown clears it.
        /// </summary>
        readonly Dictionary<ulong, float> _deaths = new Dictionary<ulong, float>();
        /// <summary>
        /// Room spectators for _watchersMatch, replaced as a whole by each SetWatchers call.
        /// </summary>
        readonly HashSet<ulong> _watchers = new HashSet<ulong>();
        /// <summary>
        /// One send buffer shared by states, subscribes, unsubscribes and sweeps; SpectateGhosts
        /// writes sweep data from offset 1, leaving byte [0] for the message type.
        /// </summary>
        readonly byte[] _tx = new byte[1150];
        /// <summary>
        /// Players we may watch, built in OpenLink; their order drives target cycling through
        /// _targetIndex.
        /// </summary>
        readonly List<ulong> _candidates = new List<ulong>();

        /// <summary>
        /// The timers below hold Now values in seconds.
        /// </summary>
        float _nextSendAt;
        float _nextEnemiesAt;
        float _nextItemsAt;
        float _nextPollAt;
        /// <summary>
        /// The last living camera pose; a dead sender leaves these untouched, so it keeps reporting
        /// where it died, and sweeps are gathered around this position.
        /// </summary>
        Vector3 _lastPos;
        float _lastPitch, _lastYaw;
        /// <summary>
        /// Set by each WriteState, so sweeps follow whether the latest state was sent from the
        /// moon.
        /// </summary>
        bool _onMoon;
        float _nextRefuseLogAt;

        // ---- T: watching ----
        bool _watching;
        /// <summary>
        /// True between EnterView and ExitView, while this class drives the spectate camera.
        /// </summary>
        bool _viewing;
        ulong _target;
        /// <summary>
        /// Index into _candidates; -1 before the first pick, so NextTarget's increment lands on 0.
        /// </summary>
        int _targetIndex;
        /// <summary>
        /// Earliest Now at which TickView may take over the camera.
        /// </summary>
        float _camFrom;
        float _nextSubAt;
        /// <summary>
        /// Now of the last on-moon state; TickView leaves the view once it is more than 2 s old.
        /// </summary>
        float _lastStateAt;
        /// <summary>
        /// Now of the last on-moon living state; NextTarget sets it to -100 so a new target starts
        /// with nothing good.
        /// </summary>
        float _targetGoodAt;
        /// <summary>
        /// When the current target was picked; it gives a fresh target the same 1.5 s grace as a
        /// good state would.
        /// </summary>
        float _targetSince;
        /// <summary>
        /// After WatchTarget, automatic re-picks wait until this time.
        /// </summary>
        float _pinnedUntil;
        /// <summary>
        /// _rxStates, _rxFlags and _rxAt only feed WaitReason and the wait log.
        /// </summary>
        int _rxStates;
        byte _rxFlags;
        float _rxAt;
        float _nextWaitLogAt;

        /// <summary>
        /// At one state per 50 ms, 32 slots hold about 1.6 s of history.
        /// </summary>
        const int BufSize = 32;
        struct Snap
        {
            /// <summary>
            /// Sender's millisecond clock cut to 32 bits; only differences and offsets from it are
            /// used.
            /// </summary>
            public uint T;
            public Vector3 Pos;
            public float Pitch, Yaw;
            public byte Flags, Hp, Light;
            public ushort Item;
            public Vector3 ItemPos, ItemEuler;
        }
        /// <summary>
        /// Ring buffer: _head is the newest slot, and _count valid entries run backwards from it.
        /// </summary>
        readonly Snap[] _buf = new Snap[BufSize];
        int _head, _count;
        /// <summary>
        /// Smallest (local ms minus sender ms) seen for this target, mapping sender time onto our
        /// clock. Example: a state stamped 1000 arriving at local 5040 gives 4040; one stamped 1050
        /// arriving at 5085 gives 4035, so the offset drops to 4035.
        /// </summary>
        double _offset;

        // Lights as the viewer's game had them when the view started.
        bool _savedOverride, _savedInside, _savedSun;
        /// <summary>
        /// One flag per TimeOfDay effect, or null when nothing was saved.
        /// </summary>
        bool[] _savedWeather;
        float _savedFov;
        int _savedMask;
        /// <summary>
        /// Inside/outside last applied to the weather; null makes the first ApplyView apply it.
        /// </summary>
        bool? _envInside;
        /// <summary>
        /// Cloned lights under the spectate camera, built lazily and destroyed in Shutdown;
        /// _flash[i] is lit when a state's light byte is i+1.
        /// </summary>
        Light _nightVision;
        Light[] _flash;
        /// <summary>
        /// Cached so SetLabel skips calls to the UI when the text has not changed.
        /// </summary>
        string _label;

        public SpectateLink Link => _link;
        public bool Viewing => _viewing;

        // The steamid we're currently watching (0 = none).
        public bool Watching => _watching;
        /// <summary>
        /// Reports 0 while not watching, even though _target may still hold a stale id.
        /// </summary>
        public ulong CurrentTarget => _watching ? _target : 0;
        // Switch to a specific candidate. No-op if not watching, not a candidate or already
        // the target. Reuses NextTarget with the index pre-set one step earlier.
        public void WatchTarget(ulong id)
        {
            // Example: candidates [A, B, C] and WatchTarget(C) set the index to 1, and NextTarget
            // steps to 2; if C has been eliminated it keeps stepping past it.
            if (!_watching) return;
            int idx = _candidates.IndexOf(id);
            if (idx < 0 || _target == id) return;
            _targetIndex = idx - 1; // NextTarget increments first, landing on idx
            NextTarget();
            // Pins the choice so TickWatcher's automatic re-pick waits 6 s.
            _pinnedUntil = Now + 6f;
        }

        /// <summary>
        /// Every packet the link delivers arrives in OnData.
        /// </summary>
        void Awake()
            => _link.OnData = OnData;

        /// <summary>
        /// Layout and daily matches never spectate.
        /// </summary>
        static bool Eligible(MatchSession m)
            => m != null && m.Settings != null && !m.IsLayout && !m.IsDaily;

        // Watching after our own death: not in team mode, and not as a room spectator
        // (those start from TryRoomWatch).
        static bool DeathWatch(MatchSession m)
            => Eligible(m) && !m.TeamMode && !m.IsSpectator;

        /// <summary>
        /// Real time, so a changed time scale does not move the timers.
        /// </summary>
        static float Now => Time.realtimeSinceStartup;
        /// <summary>
        /// WriteState truncates this to uint, so the sender clock wraps after about 49.7 days;
        /// PushState compares stamps as a signed difference to survive that.
        /// </summary>
        static double NowMs => Time.realtimeSinceStartupAsDouble * 1000.0;

        public void NoteDeath(string steamId)
        {
            // Unparsable or zero ids are ignored, and a repeated death report moves the time
            // forward.
            if (ulong.TryParse(steamId, out var id) && id != 0) _deaths[id] = Now;
        }

        public void SetWatchers(string matchId, IEnumerable<string> steamIds)
        {
            // The list is stored even while the link is closed, so OpenLink can add these peers
            // when it opens for this match.
            _watchersMatch = matchId;
            _watchers.Clear();
            if (steamIds != null)
                foreach (var s in steamIds)
                    if (ulong.TryParse(s, out var id) && id != 0) _watchers.Add(id);
            // Peers are only added to an open link of the same match; otherwise they wait for
            // OpenLink.
            if (_broken || _failed || !_link.IsOpen || _matchId != matchId) return;
            try
            {
                // A failing AddPeer disables spectating for this match through Fail.
                foreach (var id in _watchers) _link.AddPeer(id);
            }
            catch (System.Exception e) { Fail(e); }
        }

        // Answered: room spectators of this match, and in a duel the opponent once they are
        // out of lives.
        public bool MayWatch(ulong id)
        {
            // Without a match or with id 0 nobody may watch.
            var m = Core.I?.Match;
            if (m == null || id == 0) return false;
            if (_watchersMatch == m.MatchId && _watchers.Contains(id)) return true;
            // Duel case: the opponent qualifies once its deaths reach the match's lives.
            if (!m.IsParty && m.OppDeaths >= m.Lives
                && ulong.TryParse(m.Opponent?.SteamId, out var o) && o == id) return true;
            return false;
        }

        // Called when our own round ends badly.
        public void OnLocalDeath()
        {
            // Team mode, room spectators, a failed or broken state and a closed link all skip the
            // death view.
            if (_failed || _broken || !_link.IsOpen || !DeathWatch(Core.I?.Match)) return;
            BeginWatch(Core.I.Match, camDelay: DeathViewSeconds);
        }

        /// <summary>
        /// The watch starts at once, but TickView only takes the camera this many seconds later.
        /// </summary>
        public const float DeathViewSeconds = 1f;

        /// <summary>
        /// Leaves _target at 0 so the next TickWatcher calls NextTarget, which picks the first
        /// candidate after _targetIndex.
        /// </summary>
        void BeginWatch(MatchSession m, float camDelay)
        {
            // Re-entered while already watching: rebuild, or the watch keeps a stale
            // candidate index.
            if (_watching) StopWatching();
            // No candidates (a team-mode player, or no other player) means no watch starts.
            if (_candidates.Count == 0) return;
            _watching = true;
            _camFrom = Now + camDelay;
            _target = 0;
            _targetIndex = -1;
            // A duel has one candidate, so the index stays -1 and NextTarget lands on it.
            if (!m.IsParty) return;
            // In a party, start with the best-scoring player still in.
            var best = long.MinValue;
            // Example: A with 10 at index 0 and B with 25 at index 2 leave _targetIndex at 1, so
            // NextTarget lands on B; players that are out or not candidates are skipped.
            foreach (var st in m.Scores)
            {
                if (st == null || m.IsOut(st.SteamId) || !ulong.TryParse(st.SteamId, out ulong id)) continue;
                int i = _candidates.IndexOf(id);
                if (i >= 0 && st.Score > best) { best = st.Score; _targetIndex = i - 1; }
            }
        }

        void Update()
        {
            // After Break nothing runs again this session.
            if (_broken) return;
            var m = Core.I?.Match;
            // Leaving play, or a non-eligible match, tears down any link or view still open.
            if (!GameDirector.Active || !Eligible(m) || m.Phase != MatchPhase.Playing
                || GameDirector.SpectatorClient)
            {
                // A failing Shutdown here disables spectating for the whole session.
                if (_matchId != null || _watching || _viewing) { try { Shutdown(); } catch (System.Exception e) { Break(e); } }
                // Clearing _failed lets the next match retry the link.
                _failed = false;
                return;
            }
            if (_failed) return;
            try
            {
                // Once per match.
                if (_matchId != m.MatchId) OpenLink(m);
                // While watching the link is polled every frame; otherwise only once per
                // SendInterval.
                if (_watching || Now >= _nextPollAt) { _nextPollAt = Now + SendInterval; _link.Tick(); } // watchers poll every frame
                // TickSender does nothing until someone subscribes.
                TickSender();
                // Room spectators start watching only once TryRoomWatch sees them dead on a landed
                // moon.
                if (m.IsSpectator && !_watching) TryRoomWatch(m);
                TickWatcher(m);
            }
            catch (System.Exception e) { Fail(e); }
        }

        /// <summary>
        /// Runs after every Update of the frame, so the camera pose written here follows the game's
        /// own camera changes.
        /// </summary>
        void LateUpdate()
        {
            if (_broken || (!_watching && !_viewing)) return;
            try { TickView(); }
            catch (System.Exception e) { Fail(e); }
        }

        // One link per match.
        string _matchId;
        string _watchersMatch;
        uint _hash;
        bool _failed; // link failure: retry on the next match
        bool _broken; // stay off for the whole session
        /// <summary>
        /// Shutdown clears _matchId; setting it back to the current match keeps Update from
        /// reopening the link before the match ends.
        /// </summary>
        void Fail(System.Exception e)
        {
            Plugin.Log.LogWarning($"LCF spectate disabled for this match: {e}");
            try { Shutdown(); } catch (System.Exception e2) { Break(e2); }
            // With _failed set, Update returns early until the match stops being eligible or
            // playing.
            _matchId = Core.I?.Match?.MatchId;
            _failed = true;
        }
        /// <summary>
        /// Flags cleared directly, without StopWatching, since teardown itself has just thrown.
        /// </summary>
        void Break(System.Exception e)
        {
            _broken = true; _watching = _viewing = false;
            Plugin.Log.LogWarning("LCF spectate disabled: " + e.Message);
        }

        // 64-bit FNV-1a of the match id.
        static ulong Key64(string s)
        {
            ulong h = 14695981039346656037; if (s != null) foreach (var c in s) h = unchecked((h ^ c) * 1099511628211);
            return h;
        }

        /// <summary>
        /// Called by Update once per match id; closes anything left from the previous match first.
        /// </summary>
        void OpenLink(MatchSession m)
        {
            Shutdown();
            _matchId = m.MatchId;
            // The subscription check uses this value, while Key64 of the same id is what the link
            // itself is opened with.
            _hash = SpectateGhosts.Hash(m.MatchId);
            _candidates.Clear();
            // Our own steamid from the network layer, the match's own entry as fallback.
            var mine = Core.I.Net.Me?.SteamId;
            if (mine == null) mine = m.Me?.SteamId;
            // An unparsable id leaves meId at 0, so only zero ids are then excluded as ourselves.
            ulong.TryParse(mine, out var meId);
            // Only a team-mode party player who is not a room spectator gets no candidates.
            if (!m.IsParty || m.IsSpectator || !m.TeamMode)
            {
                // Party: every other party player; duel: the opponent. Team-mode players
                // watch nobody.
                if (m.IsParty)
                {
                    foreach (var st in m.PartyPlayers)
                        if (st != null && ulong.TryParse(st.SteamId, out ulong id) && id != 0 && id != meId
                            && !_candidates.Contains(id)) _candidates.Add(id);
                }
                else if (ulong.TryParse(m.Opponent?.SteamId, out ulong o) && o != 0 && o != meId) _candidates.Add(o);
            }
            // The link opens with the candidate list; room spectators are added as peers just
            // after.
            _link.Open(meId, _candidates, Key64(m.MatchId));
            // Room spectators known before the link opened.
            if (_watchersMatch == _matchId) foreach (var id in _watchers) _link.AddPeer(id);
            if (_link.IsOpen)
                Plugin.Log.LogInfo($"LCF spectate: link open, {_candidates.Count} player(s) to watch, {(_watchersMatch == _matchId ? _watchers.Count : 0)} room spectator(s)");
        }

        // Between matches.
        public void Shutdown()
        {
            // Stops the view first so camera and lighting are restored before the link closes.
            if (_watching || _viewing) StopWatching();
            _link.Close();
            _subs.Clear();
            _deaths.Clear();
            _matchId = null;
            _ghosts.Destroy();
            // The cloned lights are rebuilt by EnsureLights on the next view.
            if (_nightVision != null) Destroy(_nightVision.gameObject);
            _nightVision = null;
            if (_flash != null) foreach (var light in _flash) if (light != null) Destroy(light.gameObject);
            _flash = null;
        }

        /// <summary>
        /// Runs from inside _link.Tick, which Update calls, so it shares Update's exception
        /// handling.
        /// </summary>
        void OnData(ulong from, byte[] d, int len)
        {
            switch (d[0])
            {
                case MsgSub: // subscribe (6): [1]=2 hash:4
                    // A subscribe for another match hash or wire version is dropped without a log.
                    if (len < SubSize || d[1] != WireVersion || Bytes.R32(d, 2) != _hash) return;
                    // Accepted from room spectators, an out-of-lives duel opponent, or anyone
                    // whose death was reported under DeathGateSeconds ago.
                    if (MayWatch(from) || (_deaths.TryGetValue(from, out float dt) && Now - dt < DeathGateSeconds))
                    {
                        if (!_subs.ContainsKey(from)) Plugin.Log.LogInfo($"LCF spectate: {from} is watching us");
                        // Each subscribe extends the lease; a watcher that stops sending drops out
                        // after SubLifetime.
                        _subs[from] = Now + SubLifetime; return;
                    }
                    // Refused; the watcher re-sends every 300 ms, so the log is rate limited.
                    if (Now >= _nextRefuseLogAt)
                    {
                        _nextRefuseLogAt = Now + 5f;
                        Plugin.Log.LogInfo($"LCF spectate: view request from {from} not answered (not a spectator of this match, and not reported dead)");
                    }
                    break;
                // The watcher leaves at once instead of waiting for its lease to lapse.
                case MsgUnsub: _subs.Remove(from); break; // unsubscribe
                // States from anyone but the current target are ignored, so after NextTarget
                // empties the buffer no late packet from the old target can refill it.
                case MsgState: if (len >= StateSize && _watching && from == _target) PushState(d); break;
                case MsgEnemies: if (_watching && from == _target) _ghosts.ApplyEnemies(d, 1, len); break;
                case MsgItems: if (_watching && from == _target) _ghosts.ApplyItems(d, 1, len); break;
            }
        }

        // ---- S: sending ----

        void TickSender()
        {
            // One pass per frame: expire quiet watchers, and fire whichever timers are due.
            if (_subs.Count != 0)
            {
                // Expiry and state sends share the 50 ms tick; sweeps have their own timers.
                float now = Now;
                if (now >= _nextSendAt)
                {
                    _nextSendAt = now + SendInterval;
                    _expired.Clear();
                    // Expired ids are collected first because the dictionary cannot be changed
                    // while it is being enumerated.
                    foreach (var kv in _subs) if (kv.Value < now) _expired.Add(kv.Key);
                    foreach (var id in _expired) _subs.Remove(id);
                    // With the last watcher gone, this tick also skips the sweeps.
                    if (_subs.Count == 0) return;
                    // WriteState also refreshes _onMoon and _lastPos for the sweeps below.
                    SendAll(WriteState(_tx));
                }
                // The sweeps only matter on the moon: enemies every 0.1 s, items every 0.7 s.
                if (_onMoon)
                {
                    if (now >= _nextEnemiesAt)
                    {
                        _nextEnemiesAt = now + EnemyInterval;
                        _ghosts.GatherEnemies(_lastPos);
                        int len;
                        // WriteEnemies is called until it returns 0, each call filling one packet
                        // after the type byte.
                        while ((len = _ghosts.WriteEnemies(_tx, 1)) > 0) { _tx[0] = MsgEnemies; SendAll(len + 1); }
                    }
                    if (now >= _nextItemsAt)
                    {
                        _nextItemsAt = now + ItemInterval;
                        // The local player is passed along with the gather centre.
                        _ghosts.GatherItems(_lastPos, GameNetworkManager.Instance?.localPlayerController);
                        int len;
                        while ((len = _ghosts.WriteItems(_tx, 1)) > 0) { _tx[0] = MsgItems; SendAll(len + 1); }
                    }
                }
            }
        }

        /// <summary>
        /// Every packet goes to every current subscriber unreliably; a lost state is simply
        /// replaced by the next.
        /// </summary>
        void SendAll(int len)
        {
            foreach (var id in _subs.Keys)
                _link.Send(id, _tx, len, reliable: false);
        }

        const float SendInterval = 0.05f;
        const float EnemyInterval = 0.1f, ItemInterval = 0.7f;
        /// <summary>
        /// A lease of SubLifetime spans five refresh periods of SubInterval.
        /// </summary>
        const float SubInterval = 0.3f;
        /// <summary>
        /// Two send intervals, so the view usually has a newer state to blend towards.
        /// </summary>
        const double InterpDelayMs = 100.0;
        readonly List<ulong> _expired = new List<ulong>();

        // ---- S -> T ----

        int WriteState(byte[] b)
        {
            var sor = StartOfRound.Instance;
            var p = GameNetworkManager.Instance?.localPlayerController;
            byte flags = 0, hp = 0, light = 0;
            ushort item = SpectateGhosts.NoItem;
            Vector3 ipos = Vector3.zero, iang = Vector3.zero;
            // Off until proven on, so a missing round or player reports off the moon.
            _onMoon = false;
            if (sor != null && p != null)
            {
                // On the moon means landed and neither in the ship phase nor leaving.
                if (Core.I.Director.Landed && !sor.inShipPhase && !sor.shipIsLeaving)
                {
                    flags |= FOnMoon; _onMoon = true;
                }
                // A dead sender keeps hp, light and item at zero and reuses the last pose.
                if (p.isPlayerDead) flags |= FDead;
                else
                {
                    var cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
                    var e = cam.eulerAngles;
                    _lastPos = cam.position;
                    // DeltaAngle turns 0..360 euler angles into -180..180, so 350 becomes -10 and
                    // times 100 stays inside a short (at most 18000).
                    _lastPitch = Mathf.DeltaAngle(0, e.x);
                    _lastYaw = Mathf.DeltaAngle(0, e.y);
                    hp = (byte)Mathf.Clamp(p.health, 0, 255);
                    // Light byte is 1 + index of the enabled helmet light; an index of -1 is
                    // clamped to 0, and 0 means no light.
                    if (p.helmetLight != null && p.helmetLight.enabled && p.allHelmetLights != null)
                        light = (byte)(1 + Mathf.Max(0, System.Array.IndexOf(p.allHelmetLights, p.helmetLight)));
                    else if (p.currentlyHeldObjectServer is FlashlightItem fl && fl.isBeingUsed)
                        light = (byte)(1 + Mathf.Clamp(fl.flashlightTypeID, 0, 200));
                    // The held item, relative to the camera.
                    var held = p.isHoldingObject ? p.currentlyHeldObjectServer : null;
                    if (held != null && held.itemProperties != null && !held.isPocketed)
                    {
                        item = SpectateGhosts.ItemId(held.itemProperties);
                        // Position and rotation are taken in camera space, so the receiver can
                        // place the item under its own camera.
                        ipos = cam.InverseTransformPoint(held.transform.position);
                        iang = (Quaternion.Inverse(cam.rotation) * held.transform.rotation).eulerAngles;
                    }
                }
                if (p.isInsideFactory) flags |= FInside;
                if (p.isInHangarShipRoom) flags |= FInShip;
            }
            b[0] = MsgState;
            // Sender clock in milliseconds, truncated; the receiver only uses differences.
            Bytes.W32(b, 1, (uint)NowMs);
            Bytes.WF(b, 5, _lastPos.x); Bytes.WF(b, 9, _lastPos.y); Bytes.WF(b, 13, _lastPos.z);
            Bytes.W16(b, 17, (short)Mathf.RoundToInt(_lastPitch * 100f));
            Bytes.W16(b, 19, (short)Mathf.RoundToInt(_lastYaw * 100f));
            b[21] = flags; b[22] = hp; b[23] = light;
            // Cast to short and read back as ushort by PushState, keeping the bit pattern.
            Bytes.W16(b, 24, (short)item);
            // Example: 0.3 m becomes 15; 3 m would be 150 and is clamped to 127, about 2.54 m.
            b[26] = Near(ipos.x); b[27] = Near(ipos.y); b[28] = Near(ipos.z);
            // PushState scales each byte back by 360/256.
            b[29] = SpectateGhosts.Angle(iang.x); b[30] = SpectateGhosts.Angle(iang.y); b[31] = SpectateGhosts.Angle(iang.z);
            return StateSize;
        }

        // Item offset as a signed byte, 50 steps per metre, clamped to +-127.
        static byte Near(float v) => unchecked((byte)(sbyte)Mathf.Clamp(float.IsNaN(v) ? 0 : Mathf.RoundToInt(v * 50f), -127, 127));

        // ---- T: target selection ----

        void TryRoomWatch(MatchSession m)
        {
            var sor = StartOfRound.Instance;
            var p = GameNetworkManager.Instance?.localPlayerController;
            // A room spectator starts only when dead on a landed moon outside the ship phase.
            if (sor == null || p == null || !p.isPlayerDead || !Core.I.Director.Landed
                || sor.inShipPhase || sor.shipIsLeaving) return;
            BeginWatch(m, camDelay: 0f);
        }

        void TickWatcher(MatchSession m)
        {
            if (!_watching) return;
            var sor = StartOfRound.Instance;
            var p = GameNetworkManager.Instance?.localPlayerController;
            // Being alive, the ship phase or leaving, elimination, or no candidates all end the
            // watch.
            if (p == null || !p.isPlayerDead || sor == null || sor.inShipPhase || sor.shipIsLeaving
                || m.Eliminated || _candidates.Count == 0) { StopWatching(); return; }

            // Example: a target picked at t=10 with no living on-moon state is replaced at t=11.5;
            // a good state at 11 would hold it until 12.5.
            float now = Now;
            // Re-pick when the target has shown nothing good for 1.5 s, unless pinned.
            if (_target == 0 || (_candidates.Count > 1 && now > _pinnedUntil
                && now - Mathf.Max(_targetGoodAt, _targetSince) > 1.5f)) NextTarget();
            else if (_viewing && _candidates.Count > 1
                && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) NextTarget();

            // The subscription is re-sent every SubInterval, and right away after NextTarget
            // zeroes _nextSubAt.
            if (now >= _nextSubAt)
            {
                _nextSubAt = now + SubInterval;
                _tx[0] = MsgSub; _tx[1] = WireVersion; Bytes.W32(_tx, 2, _hash);
                // Sent reliably, unlike the states.
                _link.Send(_target, _tx, SubSize, reliable: true);
            }

            // A room spectator gets the game-over camera and a waiting label until a view
            // arrives.
            if (m.IsSpectator && !_viewing && !sor.overrideSpectateCamera)
                sor.SetSpectateCameraToGameOverMode(true, p);
            // Room spectators see the wait reason until a view starts; death-watchers keep the
            // normal game-over screen.
            if (m.IsSpectator && !_viewing)
            {
                string reason = WaitReason();
                SetLabel("SPECTATING   <color=#c25604>" + reason + "</color>");
                // Logged at most every 5 s, since this runs each frame.
                if (now >= _nextWaitLogAt)
                {
                    _nextWaitLogAt = now + 5f;
                    Plugin.Log.LogInfo($"LCF spectate: no view yet - {reason} (target {_target}, link: {_link.Describe(_target)}, packets: {_rxStates}, flags: {_rxFlags})");
                }
            }
        }

        /// <summary>
        /// The checks run in order: link state, then any recent packets, then the target's flags.
        /// </summary>
        string WaitReason()
        {
            var name = TargetName();
            var link = _link.Describe(_target);
            if (link != "connected") return "connecting to " + name + " over Steam (" + link + ")...";
            // No packet at all, or none for 3 s, counts as the peer not answering.
            if (_rxStates == 0 || Now - _rxAt > 3f) return name + "'s game does not answer (same LCF build on both sides?)";
            if ((_rxFlags & FOnMoon) == 0) return name + " is not on the moon";
            if ((_rxFlags & FDead) != 0) return name + " is dead";
            return "waiting for " + name + "...";
        }

        /// <summary>
        /// Unsubscribes from the old target and clears all per-target state, so nothing from it
        /// carries over.
        /// </summary>
        void NextTarget()
        {
            if (_target != 0) SendUnsub(_target);
            // Skip anyone this match has eliminated; if all are out, the last one tried stays.
            var m = Core.I?.Match;
            // At most one full cycle; if every candidate is out, the index ends one past where it
            // started.
            for (int i = 0; i < _candidates.Count; i++)
            {
                _targetIndex = (_targetIndex + 1) % _candidates.Count;
                if (m == null || !m.IsOut(_candidates[_targetIndex].ToString())) break;
            }
            _target = _candidates[_targetIndex];
            // Empties the snapshot buffer; PushState sets a fresh offset from the new target's
            // first state.
            _count = 0;
            _targetSince = Now;
            _rxStates = 0;
            _rxFlags = 0;
            _targetGoodAt = -100f;
            _nextSubAt = 0; // subscribe on the next update
            // Ghosts from the previous target are dropped.
            _ghosts.Reset();
        }

        /// <summary>
        /// A one-byte packet; OnData removes the sender's lease on it.
        /// </summary>
        void SendUnsub(ulong to)
        {
            _tx[0] = MsgUnsub;
            _link.Send(to, _tx, 1, reliable: true);
        }

        void StopWatching()
        {
            // Errors here are swallowed so the rest of the teardown still runs.
            if (_target != 0 && _link.IsOpen) { try { SendUnsub(_target); } catch { } }
            _watching = false;
            _target = 0;
            _count = 0;
            if (_viewing) ExitView();
            SetLabel(null);
            _ghosts.Reset();
        }

        /// <summary>
        /// Null hides the label; any other text shows it.
        /// </summary>
        void SetLabel(string text)
        {
            if (text == _label) return;
            _label = text;
            var ui = Core.I?.Ui;
            if (ui == null) return;
            if (text == null) ui.HideSpectate();
            else ui.ShowSpectate(text);
        }

        // T: buffer one received state and keep the offset honest
        void PushState(byte[] d)
        {
            // Decoding mirrors WriteState: angles over 100, item offsets over 50 as signed bytes,
            // item angles times 360/256.
            var s = new Snap
            {
                T = Bytes.R32(d, 1), Pos = new Vector3(Bytes.RF(d, 5), Bytes.RF(d, 9), Bytes.RF(d, 13)),
                Pitch = Bytes.R16(d, 17) / 100f, Yaw = Bytes.R16(d, 19) / 100f,
                Flags = d[21], Hp = d[22], Light = d[23], Item = unchecked((ushort)Bytes.R16(d, 24)),
                ItemPos = new Vector3(unchecked((sbyte)d[26]) / 50f, unchecked((sbyte)d[27]) / 50f, unchecked((sbyte)d[28]) / 50f),
                ItemEuler = new Vector3(d[29], d[30], d[31]) * (360f / 256)
            };
            // Positions that are NaN, infinite or beyond 100000 drop the whole state.
            if (!Sane(s.Pos.x) || !Sane(s.Pos.y) || !Sane(s.Pos.z)) return;
            // Local receive time minus sender stamp, the raw clock offset for this packet.
            double recv = NowMs - s.T;
            // A stamp not newer than the newest buffered one (signed 32-bit difference, so
            // wraparound still orders) is dropped before it can touch the offset.
            if (_count > 0)
            {
                // Only states newer than the newest buffered one (wrap-safe).
                if (unchecked((int)(s.T - _buf[_head].T)) <= 0) return;
                // Keep the earliest-arrival offset: network queueing only ever adds delay.
                if (recv < _offset) _offset = recv;
            }
            else _offset = recv;
            // Once full, the newest state overwrites the oldest slot.
            _head = (_head + 1) % BufSize;
            _buf[_head] = s;
            if (_count < BufSize) _count++;
            if (_rxStates++ == 0) Plugin.Log.LogInfo($"LCF spectate: first packet from {_target} (flags {s.Flags})");
            _rxFlags = s.Flags;
            _rxAt = Now;
            // Off-moon states count as received for WaitReason but keep neither the view nor the
            // target alive.
            if ((s.Flags & FOnMoon) == 0) return; // not on the moon: nothing to show
            _lastStateAt = Now;
            if ((s.Flags & FDead) == 0) _targetGoodAt = Now; // dead doesn't count as good
        }

        /// <summary>
        /// Anything beyond 100000 on an axis counts as corrupt.
        /// </summary>
        static bool Sane(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) < 100000f;

        // T: interpolated view a fixed delay behind the newest state
        bool Sample(out Snap r)
        {
            // False only with an empty buffer.
            r = default;
            if (_count == 0) return false;
            // Example: offset 4040, local now 6200 gives t = 6200 - 4040 - 100 = 2060 in sender
            // time.
            double t = NowMs - _offset - InterpDelayMs;
            Snap a = _buf[_head]; // newer
            if (t >= a.T) { r = a; return true; } // after the newest: hold it
            // Walks from newest to oldest until it finds the pair with b.T <= t < a.T.
            for (int i = 1; i < _count; i++)
            {
                Snap b = _buf[(_head - i + BufSize) % BufSize]; // older
                if (t < b.T) { a = b; continue; }
                double span = a.T - b.T;
                // Example: b at 2000, a at 2050 and t = 2060 fall in the hold case above, while t
                // = 2020 gives f = 0.4.
                float f = span <= 0 ? 1f : (float)((t - b.T) / span);
                r = a;
                // A gap over 500 ms, or a jump over 6 m (36 squared), is treated as a teleport.
                if (span > 500 || (a.Pos - b.Pos).sqrMagnitude > TeleportSqr)
                {
                    // Long gap or teleport between the states: no blend, nearer end wins.
                    if (f < 0.5f) r = b;
                    return true;
                }
                // Only pose is blended; flags, hp, light and item come from the newer state.
                r.Pos = Vector3.Lerp(b.Pos, a.Pos, f);
                r.Pitch = Mathf.LerpAngle(b.Pitch, a.Pitch, f);
                r.Yaw = Mathf.LerpAngle(b.Yaw, a.Yaw, f);
                return true;
            }
            // When t is older than every buffered stamp, the oldest state is shown.
            r = a; // older than everything buffered: hold the oldest
            return true;
        }

        const float DeathGateSeconds = 12f;
        const float TeleportSqr = 36f;
        const float SubLifetime = 1.5f;

        // ---- view ----

        void TickView()
        {
            // Runs from LateUpdate; the view stops once the local player is alive again or the
            // watch ended.
            var sor = StartOfRound.Instance;
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || sor == null || !p.isPlayerDead || !_watching) { StopWatching(); return; }
            float now = Now;
            // The camera is taken only after _camFrom, with a buffered state and a living on-moon
            // state under 1 s old; it is dropped after 2 s without an on-moon state.
            if (!_viewing)
            {
                // Take over only after the camera delay and with a recent living state.
                if (now < _camFrom || _count == 0 || now - _targetGoodAt > 1f) return;
                EnterView(p, sor);
            }
            else if (now - _lastStateAt > 2f) { ExitView(); return; }
            // Ghosts tick every frame once viewing, even when no sample exists.
            if (Sample(out var s)) ApplyView(sor, s);
            _ghosts.Tick(Time.deltaTime);
        }

        void EnterView(PlayerControllerB p, StartOfRound sor)
        {
            _viewing = true;
            Plugin.Log.LogInfo($"LCF spectate: showing {_target}'s view");
            // Everything saved here is put back by ExitView.
            _savedOverride = sor.overrideSpectateCamera;
            sor.overrideSpectateCamera = true;
            var cam = sor.spectateCamera;
            // With no camera, 66 is saved, the same field of view ApplyView forces.
            _savedFov = cam != null ? cam.fieldOfView : 66f;
            _savedMask = cam != null ? cam.cullingMask : -1;
            // Hides the enemies and props layers from the spectate camera while viewing; ExitView
            // restores the saved mask.
            if (cam != null) cam.cullingMask &= ~(1 << SpectateGhosts.EnemiesLayer | 1 << SpectateGhosts.PropsLayer);
            var tod = TimeOfDay.Instance;
            _savedInside = tod != null && tod.insideLighting;
            _savedSun = tod != null && tod.sunDirect != null && tod.sunDirect.enabled;
            _savedWeather = null;
            if (tod != null && tod.effects != null)
            {
                // One flag per effect, so ExitView can restore each one by position.
                _savedWeather = new bool[tod.effects.Length];
                for (int i = 0; i < _savedWeather.Length; i++)
                    _savedWeather[i] = tod.effects[i] != null && tod.effects[i].effectEnabled;
            }
            // Forces the first ApplyView to set the weather.
            _envInside = null;
            // Lights are cloned under the spectate camera only when it exists.
            if (cam != null) EnsureLights(p, cam.transform);
            _ghosts.Show(true);
        }

        void ApplyView(StartOfRound sor, Snap s)
        {
            var cam = sor.spectateCamera;
            if (cam == null) return;
            cam.transform.SetPositionAndRotation(s.Pos, Quaternion.Euler(s.Pitch, s.Yaw, 0f));
            // Forced each frame, since the game may change it.
            cam.fieldOfView = 66f;
            bool inside = (s.Flags & FInside) != 0;
            var tod = TimeOfDay.Instance;
            if (tod != null)
            {
                // Inside lighting follows the target's factory or ship state; the sun goes off
                // only for the factory.
                tod.insideLighting = inside || (s.Flags & FInShip) != 0;
                if (tod.sunDirect != null) tod.sunDirect.enabled = !inside;
                // Weather only switches when the target goes in or out.
                if (_envInside != inside)
                {
                    _envInside = inside;
                    // Inside the factory all weather goes off; outside only the current level's
                    // weather effect is turned back on.
                    if (inside) tod.DisableAllWeather(false);
                    else
                    {
                        int w = (int)tod.currentLevelWeather;
                        if (tod.effects != null && w >= 0 && w < tod.effects.Length && tod.effects[w] != null)
                            tod.effects[w].effectEnabled = true;
                    }
                }
            }
            // Night vision follows the target being inside.
            if (_nightVision != null) _nightVision.enabled = inside;
            // Light byte i+1 lights clone i, and 0 lights none.
            if (_flash != null)
                for (int i = 0; i < _flash.Length; i++)
                    if (_flash[i] != null) _flash[i].enabled = s.Light == i + 1;
            bool dead = (s.Flags & FDead) != 0;
            // A dead target shows no held item.
            _ghosts.SetHeld(dead ? SpectateGhosts.NoItem : s.Item, s.ItemPos, Quaternion.Euler(s.ItemEuler), cam.transform);
            SetLabel("SPECTATING  <color=#fdac0d>" + TargetName() + "</color>   "
                + (dead ? "<color=#ff3b1f>DEAD</color>" : $"HP {s.Hp}")
                + (_candidates.Count > 1 ? "   <color=#c25604>[LMB] next player</color>" : ""));
            // The game's own spectating name is blanked so it doesn't overlap the label.
            var hud = HUDManager.Instance;
            if (hud != null && hud.spectatingPlayerText != null && hud.spectatingPlayerText.text.Length > 0)
                hud.spectatingPlayerText.text = "";
        }

        string TargetName()
        {
            var m = Core.I?.Match;
            var id = _target.ToString();
            // Party matches look the name up in the party profiles; duels use the opponent's name.
            var name = m == null ? null : m.IsParty ? m.PartyProfile(id)?.Name : m.Opponent?.Name;
            return string.IsNullOrEmpty(name) ? "OPPONENT" : name.ToUpperInvariant();
        }

        /// <summary>
        /// Puts back what EnterView saved; sun and game-over mode are only restored while the local
        /// player is still dead.
        /// </summary>
        void ExitView()
        {
            _viewing = false;
            SetLabel(null);
            _ghosts.Show(false);
            if (_nightVision != null) _nightVision.enabled = false;
            if (_flash != null) foreach (var light in _flash) if (light != null) light.enabled = false;
            var sor = StartOfRound.Instance;
            var p = GameNetworkManager.Instance?.localPlayerController;
            bool dead = p != null && p.isPlayerDead;
            if (sor != null)
            {
                if (sor.spectateCamera != null)
                {
                    sor.spectateCamera.fieldOfView = _savedFov;
                    sor.spectateCamera.cullingMask = _savedMask;
                }
                // While dead the game-over camera mode returns with its saved override; otherwise
                // the override is simply cleared.
                if (dead) sor.SetSpectateCameraToGameOverMode(_savedOverride, p);
                else sor.overrideSpectateCamera = false;
            }
            var tod = TimeOfDay.Instance;
            if (tod != null)
            {
                tod.insideLighting = _savedInside;
                if (dead && tod.sunDirect != null) tod.sunDirect.enabled = _savedSun;
                // Weather flags are restored only if the effect count still matches the saved
                // array.
                if (_savedWeather != null && tod.effects != null && tod.effects.Length == _savedWeather.Length)
                    for (int i = 0; i < _savedWeather.Length; i++)
                        if (tod.effects[i] != null) tod.effects[i].effectEnabled = _savedWeather[i];
            }
            // Cleared so a later EnterView saves fresh values.
            _savedWeather = null;
        }

        // Copies of the player's night vision and helmet lights, parented to the spectate camera.
        void EnsureLights(PlayerControllerB p, Transform cam)
        {
            // A failure here only loses the lights; the view still starts.
            try
            {
                if (_nightVision == null) _nightVision = CloneLight(p.nightVision, cam, "LCF.SpectateNightVision");
                var lights = p.allHelmetLights;
                if (lights == null) return;
                // The array is rebuilt when the helmet light count changes, then only empty slots
                // are filled.
                if (_flash == null || _flash.Length != lights.Length) _flash = new Light[lights.Length];
                for (int i = 0; i < lights.Length; i++)
                    if (_flash[i] == null) _flash[i] = CloneLight(lights[i], cam, "LCF.SpectateLight" + i);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("LCF spectate: lights unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null for a missing source or parent; callers keep null slots and retry on the
        /// next EnsureLights.
        /// </summary>
        static Light CloneLight(Light src, Transform parent, string name)
        {
            if (src == null || parent == null) return null;
            // Only an object with no children and nothing but Transform, Light and HD light data
            // is copied whole.
            var go = src.gameObject;
            // A bare light object is copied whole; anything else gets a fresh light with its settings.
            bool plain = go.transform.childCount == 0;
            if (plain)
                foreach (var c in go.GetComponents<Component>())
                    if (!(c is Transform) && !(c is Light) && !(c is HDAdditionalLightData)) plain = false;
            Light light;
            if (plain)
            {
                // The copy is activated, since the source object may be inactive.
                var copy = Instantiate(go, parent, false);
                copy.name = name;
                copy.SetActive(true);
                light = copy.GetComponent<Light>();
            }
            else
            {
                // Otherwise a fresh object gets the main light settings and the HD data copied.
                var holder = new GameObject(name);
                holder.transform.SetParent(parent, false);
                light = holder.AddComponent<Light>();
                light.type = src.type;
                light.color = src.color;
                light.range = src.range;
                light.spotAngle = src.spotAngle;
                light.innerSpotAngle = src.innerSpotAngle;
                var srcData = src.GetComponent<HDAdditionalLightData>();
                var data = holder.AddComponent<HDAdditionalLightData>();
                if (srcData != null) srcData.CopyTo(data);
                // Intensity is set after the HD data copy, so the clone ends with the source's
                // intensity.
                light.intensity = src.intensity;
            }
            light.transform.localPosition = Vector3.zero;
            light.transform.localRotation = Quaternion.identity;
            // Clones start off; ApplyView turns them on from the state flags.
            light.enabled = false;
            return light;
        }
    }
}
