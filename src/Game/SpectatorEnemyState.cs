/*
 * Mirrors enemy state from the host to spectator clients over two named Netcode messages. A
 * spectator's Tick sends up to three one-byte requests, and the host's request handler adds the
 * sender to Subscribers. The host's Tick then captures every spawned EnemyAI into length-prefixed
 * records, packs them into chunks and sends each chunk to ready subscribers every two seconds. On
 * the spectator, Receive checks a whole chunk before queuing its records in Waiting. Retry runs
 * every tenth of a second, applies queued records to matching local enemies once they are spawned,
 * and drops records after thirty seconds. QueueLegacy feeds the same queue with life and state
 * only, until the first snapshot arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LCF.Game;

// Host-to-spectator snapshot of enemy life, behaviour state, form and animation.
internal static class SpectatorEnemyState
{
    /// <summary>
    /// These are the two named-message channels: spectator-to-host subscription and
    /// host-to-spectator snapshot.
    /// </summary>
    private const string Request = "LCF.SpecEnemyQ1";
    private const string Message = "LCF.SpecEnemy1";
    /// <summary>
    /// MaxPacket bounds an incoming payload, while ChunkBytes is the size a sent chunk is packed up
    /// to.
    /// </summary>
    private const int MaxPacket = 8192;
    private const int ChunkBytes = 7000;
    /// <summary>
    /// MaxEnemies caps the records per capture, the records per received chunk and the size of
    /// Waiting. The other two caps bound what WriteAnimator writes and what ReadAnimator accepts.
    /// </summary>
    private const int MaxEnemies = 512;
    private const int MaxParameters = 32;
    private const int MaxLayers = 4;
    /// <summary>
    /// Host-side set of client ids that asked for snapshots. It is cleared whenever the network
    /// manager or its messaging manager changes.
    /// </summary>
    private static readonly HashSet<ulong> Subscribers = new();
    /// <summary>
    /// Spectator-side queue keyed by network object id. An entry stays until it is applied, its
    /// type hash no longer matches, or its Until time passes.
    /// </summary>
    private static readonly Dictionary<ulong, Pending> Waiting = new();
    /// <summary>
    /// Enemies that have had an animator snapshot applied at least once, so that only the first
    /// apply forces state playback.
    /// </summary>
    private static readonly HashSet<EnemyAI> Initialized = new();
    /// <summary>
    /// Scratch list reused by Retry, because Waiting cannot be modified while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<ulong> Remove = new();
    // CaveDweller baby-form toggles, sent as one bit each.
    private static readonly string[] BabyBools =
    {
        "sittingDown", "babyRunning", "holdingBaby", "babyCrying", "babySquirming",
        "rolledOver", "nearTransforming", "babyPuked", "isFakingBabyVoice"
    };
    /// <summary>
    /// Held as object and compared by reference to notice a new NetworkManager or
    /// CustomMessagingManager, which triggers re-registering the handlers.
    /// </summary>
    private static object _network, _handlers;
    private static float _nextSend, _nextRequest, _nextRetry;
    /// <summary>
    /// Set once a valid snapshot chunk is parsed. It stops further requests and makes QueueLegacy
    /// ignore calls.
    /// </summary>
    private static bool _received;
    private static int _requests;

    /// <summary>
    /// One queued enemy record. Legacy entries carry only state and the dead bit, while full
    /// entries also keep the type hash, HP, flags and raw animator bytes in Visuals.
    /// </summary>
    private sealed class Pending
    {
        public ulong Id;
        public int Type, State, HP;
        public byte Flags;
        public ushort BabyFlags;
        public bool Legacy;
        public float Until;
        public byte[] Visuals;
    }

    /// <summary>
    /// 32-bit FNV-1a over the string's chars, so host and spectator can compare type and controller
    /// names without sending the strings.
    /// </summary>
    private static int TypeHash(string name)
    {
        uint h = 2166136261;
        string s = name ?? "";
        foreach (char c in s)
        {
            h ^= c;
            h *= 16777619;
        }
        // unchecked reinterprets the uint bits as a signed int, so large hashes come out negative
        // instead of throwing.
        return unchecked((int)h);
    }

    /// <summary>
    /// Drops all spectator-side progress so a new session starts requesting again: the queue,
    /// first-apply tracking and the request counter.
    /// </summary>
    internal static void ResetClient()
    {
        Waiting.Clear();
        Initialized.Clear();
        Remove.Clear();
        _received = false;
        _requests = 0;
        _nextRequest = _nextRetry = 0f;
    }

    internal static void Tick(IEnumerable<ulong> ready)
    {
        NetworkManager nm = NetworkManager.Singleton;
        // A different manager, or one that stopped listening, wipes all state. While the manager
        // is not listening this repeats on every call and then returns below.
        if (_network != nm || nm == null || !nm.IsListening)
        {
            _network = nm;
            _handlers = null;
            Subscribers.Clear();
            ResetClient();
            _nextSend = 0f;
        }
        CustomMessagingManager handlers = nm?.CustomMessagingManager;
        if (nm == null || !nm.IsListening || handlers == null)
        {
            return;
        }
        // Handlers are registered once per messaging manager instance. A new instance also resets
        // client and host state, so stale subscribers are not reused.
        if (_handlers != handlers)
        {
            ResetClient();
            Subscribers.Clear();
            _nextSend = 0f;
            _handlers = handlers;
            handlers.RegisterNamedMessageHandler(Request, (sender, reader) =>
            {
                // Accepted only on the host in a hosted match, from a client that SpectateJoin
                // reports as a spectator, with a payload of exactly one byte.
                if (!nm.IsServer || !GameDirector.HostedMatch || !SpectateJoin.IsSpectatorClient(sender)
                    || reader.Length - reader.Position != 1)
                {
                    return;
                }
                reader.ReadValueSafe(out byte value);
                // A new subscriber zeroes _nextSend so the next host Tick sends a snapshot at once
                // instead of waiting up to two seconds. A repeated request changes nothing.
                if (value == 1 && Subscribers.Add(sender))
                {
                    _nextSend = 0f;
                }
            });
            handlers.RegisterNamedMessageHandler(Message, (sender, reader) =>
            {
                // Only a spectator client takes snapshots, and only from sender 0, the server id.
                if (nm.IsServer || !GameDirector.SpectatorClient || sender != 0UL)
                {
                    return;
                }
                int length = reader.Length - reader.Position;
                // Three bytes is the smallest chunk: a version byte plus the ushort record count.
                if (length < 3 || length > MaxPacket)
                {
                    return;
                }
                // Receive throws on truncated or non-finite data. The catch turns that into a
                // debug log, so the chunk is simply dropped.
                try
                {
                    byte[] bytes = new byte[length];
                    reader.ReadBytesSafe(ref bytes, length, 0);
                    Receive(bytes);
                }
                catch (Exception e)
                {
                    // Never let a protocol drift bring the game loop down.
                    Plugin.Log.LogDebug("LCF spectate: enemy snapshot rejected: " + e.Message);
                }
            });
        }

        float now = Time.realtimeSinceStartup;
        if (nm.IsServer)
        {
            // Ids that are no longer spectators are dropped before deciding whether to send.
            Subscribers.RemoveWhere(id => !SpectateJoin.IsSpectatorClient(id));
            if (!GameDirector.HostedMatch || Subscribers.Count == 0 || now < _nextSend)
            {
                return;
            }
            // Snapshots go out at most every two seconds, and only to subscribers that are also
            // listed in ready.
            _nextSend = now + 2f;
            List<ulong> active = new();
            foreach (ulong id in ready)
            {
                if (Subscribers.Contains(id))
                {
                    active.Add(id);
                }
            }
            if (active.Count == 0)
            {
                return;
            }
            // Capture is lazy, so enemies are read during this loop. Each chunk is copied once
            // into a writer and sent to every active subscriber with fragmented delivery, which
            // allows payloads larger than one transport packet.
            foreach (byte[] packet in Capture())
            {
                using FastBufferWriter writer = new(packet.Length, Allocator.Temp);
                writer.WriteBytesSafe(packet, packet.Length, 0);
                foreach (ulong id in active)
                {
                    handlers.SendNamedMessage(Message, id, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            return;
        }
        if (!GameDirector.SpectatorClient)
        {
            return;
        }

        // Send a few requests only while no packet has arrived yet.
        if (!_received && _requests < 3 && nm.IsConnectedClient && now >= _nextRequest)
        {
            // With the two-second spacing, three requests go out over about four seconds, and
            // ResetClient restarts the count.
            _requests++;
            _nextRequest = now + 2f;
            using FastBufferWriter writer = new(1, Allocator.Temp);
            byte value = 1;
            writer.WriteValueSafe(value);
            handlers.SendNamedMessage(Request, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
        if (now >= _nextRetry)
        {
            // Queued records are retried every tenth of a second, whether or not a request is due.
            _nextRetry = now + .1f;
            Retry(now);
        }
    }

    /// <summary>
    /// Writes a presence bool, then the controller name hash, up to MaxLayers layer entries and up
    /// to MaxParameters non-trigger parameters. ReadAnimator reads this exact layout back.
    /// </summary>
    private static void WriteAnimator(BinaryWriter w, Animator animator)
    {
        bool present = animator != null && animator.runtimeAnimatorController != null;
        w.Write(present);
        if (!present)
        {
            return;
        }
        w.Write(TypeHash(animator.runtimeAnimatorController.name));
        int layers = Math.Min(MaxLayers, animator.layerCount);
        w.Write((byte)layers);
        for (int i = 0; i < layers; i++)
        {
            // During a transition the destination state is sent, so the receiver jumps straight to
            // where the host animator is heading.
            AnimatorStateInfo state = animator.IsInTransition(i) ? animator.GetNextAnimatorStateInfo(i) : animator.GetCurrentAnimatorStateInfo(i);
            w.Write(state.fullPathHash);
            // Finite throws on NaN or infinity, which makes Capture skip the whole enemy.
            w.Write(Finite(state.normalizedTime));
            w.Write(Finite(animator.GetLayerWeight(i)));
        }

        // Triggers are not replayed.
        AnimatorControllerParameter[] parameters = animator.parameters;
        // The first pass only counts, because the count byte must come before the entries. It
        // counts non-trigger parameters up to 32.
        int count = 0;
        foreach (AnimatorControllerParameter p in parameters)
        {
            if (p.type != AnimatorControllerParameterType.Trigger && count < MaxParameters)
            {
                count++;
            }
        }
        w.Write((byte)count);
        foreach (AnimatorControllerParameter p in parameters)
        {
            // count-- doubles as the write budget. With 40 non-trigger parameters, count is 32, so
            // the first 32 are written and the rest are skipped.
            if (p.type == AnimatorControllerParameterType.Trigger || count-- <= 0)
            {
                continue;
            }
            w.Write(p.nameHash);
            w.Write((byte)p.type);
            if (p.type == AnimatorControllerParameterType.Float)
            {
                w.Write(Finite(animator.GetFloat(p.nameHash)));
            }
            else
            {
                // Int and Bool both go out as a four-byte int, with a bool as 0 or 1, and Float as
                // a four-byte float. Every parameter entry is therefore 4 + 1 + 4 bytes.
                w.Write(p.type == AnimatorControllerParameterType.Int ? animator.GetInteger(p.nameHash) : animator.GetBool(p.nameHash) ? 1 : 0);
            }
        }
    }

    /// <summary>
    /// Builds one record per spawned EnemyAI, up to MaxEnemies, then yields chunks of them. A
    /// record holds a ulong id, int type hash, int behaviour state, int HP, a flags byte, ushort
    /// baby flags, then two animator blocks.
    /// </summary>
    private static IEnumerable<byte[]> Capture()
    {
        NetworkManager nm = NetworkManager.Singleton;
        Dictionary<ulong, NetworkObject> objects = nm?.SpawnManager?.SpawnedObjects;
        if (objects == null)
        {
            yield break;
        }
        List<byte[]> records = new();
        foreach (KeyValuePair<ulong, NetworkObject> pair in objects)
        {
            if (records.Count >= MaxEnemies)
            {
                break;
            }
            NetworkObject obj = pair.Value;
            if (obj == null || !obj.IsSpawned)
            {
                continue;
            }
            EnemyAI e = obj.GetComponent<EnemyAI>();
            if (e == null)
            {
                continue;
            }
            // Any exception while building one record, including a non-finite animation value,
            // skips only that enemy.
            try
            {
                using MemoryStream record = new();
                using BinaryWriter w = new(record);
                w.Write(pair.Key);
                w.Write(TypeHash(e.GetType().FullName));
                w.Write(e.currentBehaviourStateIndex);
                w.Write(e.enemyHP);
                // Flag bits: 1 dead, 2 special animation, 4 CaveDwellerAI, 8 adult container
                // active, 16 transforming, 32 baby container active, 64 vent animation finished,
                // 128 outside.
                int flags = (e.isEnemyDead ? 1 : 0) | (e.inSpecialAnimation ? 2 : 0);
                if (e.ventAnimationFinished)
                {
                    flags |= 64;
                }
                if (Compat.Get<bool>(e, "isOutside", false))
                {
                    flags |= 128;
                }
                if (e.GetType().Name == "CaveDwellerAI")
                {
                    flags |= 4;
                    if ((Compat.Get(e, "adultContainer") as GameObject)?.activeSelf == true)
                    {
                        flags |= 8;
                    }
                    if (Compat.Get<bool>(e, "inTransformingAnimation", false))
                    {
                        flags |= 16;
                    }
                    if ((Compat.Get(e, "babyContainer") as GameObject)?.activeSelf == true)
                    {
                        flags |= 32;
                    }
                }
                w.Write((byte)flags);
                ushort babyFlags = 0;
                if ((flags & 4) != 0)
                {
                    // Bit i of babyFlags mirrors BabyBools[i], and the nine names fit in the
                    // ushort.
                    for (int i = 0; i < BabyBools.Length; i++)
                    {
                        if (Compat.Get<bool>(e, BabyBools[i], false))
                        {
                            babyFlags |= (ushort)(1 << i);
                        }
                    }
                }
                w.Write(babyFlags);
                WriteAnimator(w, e.creatureAnimator);
                // The second animator block is always written. It is only a false presence byte
                // when the field is missing or is not an Animator.
                WriteAnimator(w, Compat.Get(e, "babyCreatureAnimator") as Animator);
                records.Add(record.ToArray());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("LCF spectate: skip enemy snapshot: " + ex.Message);
            }
        }

        // Chunk layout: version byte 1, a ushort record count, then each record as a ushort length
        // followed by its bytes.
        int next = 0;
        while (next < records.Count)
        {
            using MemoryStream ms = new();
            using BinaryWriter w = new(ms);
            w.Write((byte)1);
            // Placeholder count, overwritten below once the number of records that fit is known.
            w.Write((ushort)0);
            ushort count = 0;
            // A record is added only if its two-byte prefix and body keep the chunk within
            // ChunkBytes. For example, with 3 header bytes and 300-byte records, 23 fit (3 + 23 ×
            // 302 = 6949), and a 24th would reach 7251.
            while (next < records.Count && ms.Length + 2 + records[next].Length <= ChunkBytes)
            {
                byte[] r = records[next++];
                w.Write((ushort)r.Length);
                w.Write(r);
                count++;
            }
            // Seeking back to offset 1 rewrites the ushort count in place, and ToArray still
            // returns the whole stream.
            ms.Position = 1;
            w.Write(count);
            yield return ms.ToArray();
        }
    }

    /// <summary>
    /// Guards animation floats both when writing and when reading. The thrown exception is caught
    /// by the per-record catch or by the message handler.
    /// </summary>
    private static float Finite(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            throw new InvalidDataException("Non-finite animation state");
        }
        return value;
    }

    /// <summary>
    /// Always consumes a whole block even when nothing can be applied, so the next block stays
    /// aligned. Receive calls it with a null animator just to check a block's layout. typeOk
    /// requires the local controller name hash to match the sent one.
    /// </summary>
    private static void ReadAnimator(BinaryReader r, Animator animator, bool first)
    {
        if (!r.ReadBoolean())
        {
            return;
        }
        int type = r.ReadInt32();
        bool typeOk = animator != null && animator.runtimeAnimatorController != null && TypeHash(animator.runtimeAnimatorController.name) == type;
        byte layers = r.ReadByte();
        // The limit is checked before looping, so a corrupt count cannot drive a long run of
        // reads.
        if (layers > MaxLayers)
        {
            throw new InvalidDataException("Too many animation layers");
        }
        for (int i = 0; i < layers; i++)
        {
            int hash = r.ReadInt32();
            float normalized = Finite(r.ReadSingle());
            float weight = Finite(r.ReadSingle());
            // Values are read before this check so that skipped layers still advance the stream.
            if (!typeOk || i >= animator.layerCount)
            {
                continue;
            }
            animator.SetLayerWeight(i, Mathf.Clamp01(weight));
            // On the first apply for an enemy, the state is played even if it is already current,
            // which sets its normalized time. Later applies only switch when the state differs, so
            // a running animation is not restarted by each snapshot.
            if (hash != 0 && animator.HasState(i, hash) && (first || animator.GetCurrentAnimatorStateInfo(i).fullPathHash != hash))
            {
                animator.Play(hash, i, normalized);
            }
        }
        byte parameterCount = r.ReadByte();
        if (parameterCount > MaxParameters)
        {
            throw new InvalidDataException("Too many animation parameters");
        }
        AnimatorControllerParameter[] parameters = typeOk ? animator.parameters : null;
        for (int i = 0; i < parameterCount; i++)
        {
            int name = r.ReadInt32();
            AnimatorControllerParameterType kind = (AnimatorControllerParameterType)r.ReadByte();
            int intValue = r.ReadInt32();
            // The four value bytes are read as an int and, for Float, reinterpreted bit for bit as
            // the float the writer sent.
            float floatValue = kind == AnimatorControllerParameterType.Float ? Finite(BitConverter.ToSingle(BitConverter.GetBytes(intValue), 0)) : 0f;
            if (kind != AnimatorControllerParameterType.Float && kind != AnimatorControllerParameterType.Int && kind != AnimatorControllerParameterType.Bool)
            {
                throw new InvalidDataException("Unsupported animation parameter");
            }
            if (parameters == null)
            {
                continue;
            }
            // A parameter is set only when both its name hash and its type match one on the local
            // controller. Unknown parameters are ignored.
            foreach (AnimatorControllerParameter p in parameters)
            {
                if (p.nameHash != name || p.type != kind)
                {
                    continue;
                }
                if (kind == AnimatorControllerParameterType.Float)
                {
                    animator.SetFloat(name, floatValue);
                }
                else if (kind == AnimatorControllerParameterType.Int)
                {
                    animator.SetInteger(name, intValue);
                }
                else
                {
                    animator.SetBool(name, intValue != 0);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Parses one chunk fully into a local list and only then commits to Waiting. A chunk that
    /// fails any check leaves both the queue and _received untouched.
    /// </summary>
    private static void Receive(byte[] bytes)
    {
        List<Pending> pending = new();
        using (MemoryStream ms = new(bytes, false))
        using (BinaryReader r = new(ms))
        {
            if (r.ReadByte() != 1)
            {
                return;
            }
            ushort count = r.ReadUInt16();
            if (count > MaxEnemies)
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                ushort length = r.ReadUInt16();
                // 25 bytes is the smallest record: 8 id + 4 type + 4 state + 4 HP + 1 flags + 2
                // baby flags + two 1-byte absent-animator markers. The upper bound and the
                // remaining-length check stop a bad prefix from reading past the chunk.
                if (length < 25 || length > 2048 || length > ms.Length - ms.Position)
                {
                    return;
                }
                long end = ms.Position + length;
                Pending p = new()
                {
                    Id = r.ReadUInt64(),
                    Type = r.ReadInt32(),
                    State = r.ReadInt32(),
                    HP = r.ReadInt32(),
                    Flags = r.ReadByte(),
                    BabyFlags = r.ReadUInt16(),
                    Until = Time.realtimeSinceStartup + 30f
                };
                // Whatever follows the fixed fields is kept raw and parsed again when the record
                // is applied.
                p.Visuals = r.ReadBytes((int)(end - ms.Position));
                // Validate before keeping a packet so one malformed tail cannot poison retries.
                using (MemoryStream test = new(p.Visuals, false))
                using (BinaryReader tr = new(test))
                {
                    ReadAnimator(tr, null, false);
                    ReadAnimator(tr, null, false);
                    if (tr.BaseStream.Position != tr.BaseStream.Length)
                    {
                        return;
                    }
                }
                pending.Add(p);
            }
            // Trailing bytes after the last record reject the whole chunk.
            if (ms.Position != ms.Length)
            {
                return;
            }
        }
        _received = true;
        foreach (Pending p in pending)
        {
            // Existing ids are always overwritten with newer data. New ids are added only while
            // the queue is below MaxEnemies.
            if (Waiting.ContainsKey(p.Id) || Waiting.Count < MaxEnemies)
            {
                Waiting[p.Id] = p;
            }
        }
    }

    /// <summary>
    /// Queues only behaviour state and death, which are applied without a type check, and only
    /// until the first full snapshot arrives. The same MaxEnemies cap as in Receive applies to new
    /// ids.
    /// </summary>
    internal static void QueueLegacy(ulong id, int state, bool dead)
    {
        if (_received || (Waiting.Count >= MaxEnemies && !Waiting.ContainsKey(id)))
        {
            return;
        }
        Waiting[id] = new Pending { Id = id, State = state, Flags = (byte)(dead ? 1 : 0), Legacy = true, Until = Time.realtimeSinceStartup + 30f };
    }

    /// <summary>
    /// Applies queued records to local enemies, at most 32 per pass. Records whose object is not
    /// spawned yet wait until thirty seconds after queuing, then expire.
    /// </summary>
    private static void Retry(float now)
    {
        Dictionary<ulong, NetworkObject> objects = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
        if (objects == null)
        {
            return;
        }
        Remove.Clear();
        int restored = 0;
        foreach (KeyValuePair<ulong, Pending> pair in Waiting)
        {
            Pending p = pair.Value;
            if (now > p.Until)
            {
                Remove.Add(pair.Key);
                continue;
            }
            // Once 32 have been applied this pass, the remaining entries still get the expiry
            // check above but wait for a later pass.
            if (restored >= 32 || !objects.TryGetValue(pair.Key, out NetworkObject obj) || obj == null || !obj.IsSpawned)
            {
                continue;
            }
            EnemyAI e = obj.GetComponent<EnemyAI>();
            // An enemy without enemyType or thisNetworkObject is skipped for now, and its record
            // is kept.
            if (e == null || e.enemyType == null || Compat.Get(e, "thisNetworkObject") == null)
            {
                continue;
            }
            // A type hash mismatch means the id now holds a different enemy class, so the record
            // is discarded.
            if (!p.Legacy && p.Type != TypeHash(e.GetType().FullName))
            {
                Remove.Add(pair.Key);
                continue;
            }
            // Counted before the try, so a failing apply still uses one of the 32 slots. That
            // record is not removed and is tried again on later passes until it expires.
            restored++;
            try
            {
                // Legacy records keep the local special-animation flag only while alive, and keep
                // the local HP raised to at least 1.
                RestoreLife(e, (p.Flags & 1) != 0, p.Legacy ? e.inSpecialAnimation && !e.isEnemyDead : (p.Flags & 2) != 0, p.Legacy ? Math.Max(1, e.enemyHP) : p.HP);
                // An out-of-range state index is skipped, while the rest of the record still
                // applies.
                if (e.enemyBehaviourStates != null && p.State >= 0 && p.State < e.enemyBehaviourStates.Length)
                {
                    Compat.Set(e, "previousBehaviourStateIndex", e.currentBehaviourStateIndex);
                    e.currentBehaviourStateIndex = p.State;
                    Compat.Set(e, "currentBehaviourState", e.enemyBehaviourStates[p.State]);
                }
                if (!p.Legacy)
                {
                    e.ventAnimationFinished = (p.Flags & 64) != 0;
                    Compat.Set(e, "isOutside", (p.Flags & 128) != 0);
                    ApplyForm(e, p.Flags, p.BabyFlags);
                    // Add returns true only the first time an enemy is applied, which drives
                    // ReadAnimator's forced playback.
                    bool first = Initialized.Add(e);
                    using BinaryReader r = new(new MemoryStream(p.Visuals, false));
                    ReadAnimator(r, e.creatureAnimator, first);
                    ReadAnimator(r, Compat.Get(e, "babyCreatureAnimator") as Animator, first);
                }
                Remove.Add(pair.Key);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("LCF spectate: enemy snapshot retry: " + ex.Message);
            }
        }
        foreach (ulong id in Remove)
        {
            Waiting.Remove(id);
        }
        // Destroyed Unity objects compare equal to null, so this prunes enemies that no longer
        // exist.
        Initialized.RemoveWhere(e => e == null);
    }

    /// <summary>
    /// Sets the life fields directly and turns off client-side AI calculation and the navigation
    /// agent. On a dead-to-alive change it also re-anchors position and rotation to the current
    /// transform and enables the mesh again.
    /// </summary>
    internal static void RestoreLife(EnemyAI e, bool dead, bool special, int hp)
    {
        bool revived = e.isEnemyDead && !dead;
        e.isEnemyDead = dead;
        e.enemyHP = hp;
        e.inSpecialAnimation = special;
        Compat.Set(e, "isClientCalculatingAI", false);
        object agent = Compat.Get(e, "agent");
        if (agent != null)
        {
            Compat.Set(agent, "enabled", false);
        }
        if (revived)
        {
            e.serverPosition = e.transform.position;
            Compat.Set(e, "tempVelocity", Vector3.zero);
            Compat.Set(e, "targetYRotation", e.transform.eulerAngles.y);
            Compat.Call(e, "EnableEnemyMesh", true);
        }
    }

    /// <summary>
    /// Applies the CaveDwellerAI form bits: each baby bool, container visibility and the
    /// transforming flag. Adult or transforming form also sets fixed movement values and disables
    /// the baby prop.
    /// </summary>
    private static void ApplyForm(EnemyAI e, byte flags, ushort baby)
    {
        if ((flags & 4) == 0 || e.GetType().Name != "CaveDwellerAI")
        {
            return;
        }
        for (int i = 0; i < BabyBools.Length; i++)
        {
            Compat.Set(e, BabyBools[i], (baby & (1 << i)) != 0);
        }
        // Each container follows its own bit, so both, one or neither may end up active, matching
        // the host.
        bool adult = (flags & 8) != 0;
        (Compat.Get(e, "adultContainer") as GameObject)?.SetActive(adult);
        (Compat.Get(e, "babyContainer") as GameObject)?.SetActive((flags & 32) != 0);
        Compat.Set(e, "inTransformingAnimation", (flags & 16) != 0);
        if (!adult && (flags & 16) == 0)
        {
            return;
        }
        // Adult or transforming: switch to adult movement and freeze the baby prop.
        Compat.Set(e, "syncMovementSpeed", .15f);
        Compat.Set(e, "addPlayerVelocityToDestination", 1f);
        Compat.Set(e, "updatePositionThreshold", .8f);
        object prop = Compat.Get(e, "propScript");
        Compat.Call(prop, "EnablePhysics", false);
        Compat.Set(prop, "grabbable", false);
        Compat.Set(prop, "grabbableToEnemies", false);
        Compat.Set(prop, "enabled", false);
    }
}
