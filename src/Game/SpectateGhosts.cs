/*
 * Sends nearby enemies and loose items from one client and rebuilds them on another as stripped
 * clones of the game's own prefabs. On the sending side, GatherEnemies and GatherItems fill a list
 * and reset its cursor. WriteEnemies and WriteItems then drain that list in chunks: each chunk is
 * a count byte followed by fixed-size records, and a call returns 0 once the list is empty, so a
 * gather must come before the writes. On the receiving side, ApplyEnemies and ApplyItems create or
 * reuse ghosts keyed by the low 16 bits of the network object id and store a target pose and
 * timestamp. Tick then eases enemies toward that pose and hides anything not refreshed in time.
 * Types travel as an FNV-1a hash of the enemy name or an index into the item list, so both sides
 * need the same names and list order.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LCF.Game;

/// Reproduces the host-only things a spectator can't see, using the host's
/// exact rendering: the host's own enemy prefabs, its own Item.spawnPrefab for
/// dropped scrap and the held item, and its own Animator.
///
/// There is no Animator replication over the relay, so instead of shipping a
/// pose each frame we ship the Animator's parameter block (a few hundred
/// bytes, a few times a second) and let a local clone of the player's
/// controller do what it does.
///
/// Ghosts are kept out of every game collection: not in StartOfRound.allPlayers,
/// not in allPlayerScripts, not on the Enemies layer, not a NetworkObject,
/// and with game components that write through them (footstep queues, gore
/// buffers, filters) removed.
internal sealed class SpectateGhosts
{
    // our own wire format: spawn table + pose + animator params
    public const int EnemySize = 24;
    /// <summary>
    /// Records are packed back to back. An enemy record is a 2-byte id, 4-byte type hash, 6-byte
    /// position, yaw byte, dead byte, 16-bit bool mask and four half floats, which makes 24 bytes.
    /// An item record is a 2-byte id, 2-byte item index, 6-byte position and three angle bytes,
    /// which makes 13 bytes.
    /// </summary>
    public const int ItemSize = 13;
    /// <summary>
    /// Applies to enemy chunks only; item chunks use 80 inline. 40 enemy records take 1 + 40 * 24 =
    /// 961 bytes.
    /// </summary>
    public const int MaxPerPacket = 40;
    /// <summary>
    /// Sentinel for no item. ItemId refuses indices of 0xFFFF or more, so it cannot collide with a
    /// real index.
    /// </summary>
    public const ushort NoItem = 0xFFFF;
    /// <summary>
    /// 16 bools fill the 16-bit mask and 4 floats fill the four half-float slots of an enemy
    /// record.
    /// </summary>
    private const int MaxBools = 16;
    private const int MaxFloats = 4;

    private static readonly int KillHash = Animator.StringToHash("KillEnemy");

    /// <summary>
    /// Ranges are world units and are compared squared. Timeouts are seconds of
    /// Time.realtimeSinceStartup.
    /// </summary>
    private const float EnemyRange = 90f;
    private const float ItemRange = 45f;
    private const float EnemyTimeout = 0.7f;
    private const float ItemTimeout = 2.4f;
    private const int MaxEnemyGhosts = 64;
    private const int MaxItemGhosts = 200;

    /// <summary>
    /// Parameter layouts cached per Animator instance ID on the sender. GatherItems clears the
    /// cache once it passes 256 entries.
    /// </summary>
    private Dictionary<int, Params> _senderParams = new Dictionary<int, Params>();
    private List<EnemyAI> _nearEnemies = new List<EnemyAI>();
    /// <summary>
    /// Index of the next enemy to write. Each WriteEnemies call advances it by the number of
    /// records written.
    /// </summary>
    private int _enemyCursor;
    private List<GrabbableObject> _nearItems = new List<GrabbableObject>();
    private int _itemCursor;

    /// The game's own layers, created in the scene. Falling back to guesses
    /// only keeps a ghost from being charted as a ghost if these ever differ.
    public static int EnemiesLayer => Layer("Enemies", 19);
    /// <summary>
    /// Used by Strip to move clone objects off this layer onto layer 0.
    /// </summary>
    public static int PropsLayer => Layer("Props", 6);

    private static int Layer(string name, int fallback)
    {
        // NameToLayer gives -1 for an undefined name, and the fallback is used then.
        int l = LayerMask.NameToLayer(name);
        return l >= 0 ? l : fallback;
    }

    // ---- identity ----------------------------------------------------

    public static uint Hash(string s)
    {
        // The FNV-1a 32-bit offset basis and prime.
        const uint prime = 16777619, offset = 2166136261;
        uint h = offset;
        // Mixes whole UTF-16 chars, not bytes. A null string yields the offset basis unchanged.
        if (s != null) foreach (char c in s) h = (h ^ c) * prime;
        return h;
    }

    /// <summary>
    /// Built on first lookup and never rebuilt for the life of the process.
    /// </summary>
    private static Dictionary<uint, EnemyType> _enemyTypes;
    private static Dictionary<Item, int> _itemIndex;
    private static List<Item> _itemList;

    private static EnemyType EnemyByHash(uint hash)
    {
        if (_enemyTypes == null)
        {
            _enemyTypes = new Dictionary<uint, EnemyType>();
            // m_EnemyTypes / allAvailableEnemies can be trimmed from builds, so ask Unity.
            foreach (EnemyType et in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                // Types without a prefab or name are skipped because they can't be cloned or
                // hashed.
                if (et == null || et.enemyPrefab == null || string.IsNullOrEmpty(et.enemyName)) continue;
                uint h = Hash(et.enemyName);
                // On duplicate names or hash collisions, the first type found wins.
                if (!_enemyTypes.ContainsKey(h)) _enemyTypes[h] = et;
            }
        }
        return _enemyTypes.TryGetValue(hash, out EnemyType t) ? t : null;
    }

    /// <summary>
    /// Index of the game's item list, so an Item maps to its position and back.
    /// </summary>
    private static void EnsureItems()
    {
        List<Item> list = StartOfRound.Instance?.allItemsList?.itemsList;
        // Rebuilds only when the list reference changes. If the list is unavailable, whatever was
        // cached before stays in use.
        if (list == null || (ReferenceEquals(_itemList, list) && _itemIndex != null)) return;
        _itemList = list;
        _itemIndex = new Dictionary<Item, int>();
        // Null entries are skipped but still use up their index, so ids stay equal to list
        // positions. A duplicate Item keeps its first index.
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null && !_itemIndex.ContainsKey(list[i])) _itemIndex[list[i]] = i;
    }

    public static ushort ItemId(Item item)
    {
        EnsureItems();
        // Returns NoItem when the item is null, not in the list, or at index 0xFFFF or above.
        return item != null && _itemIndex != null && _itemIndex.TryGetValue(item, out int i) && i < 0xFFFF
            ? (ushort)i : NoItem;
    }

    private static Item ItemById(ushort id)
    {
        EnsureItems();
        // Out-of-range ids, including NoItem on any shorter list, give null.
        return _itemList != null && id < _itemList.Count ? _itemList[id] : null;
    }

    // ---- what to read out of an Animator -----------------------------

    private sealed class Params { public int[] Bools; public int[] Floats; public bool HasKill; }

    /// <summary>
    /// Takes the first 16 bool and first 4 float parameter hashes in the controller's declaration
    /// order. Sender and receiver each run this on their own Animator, so bit j and slot j name the
    /// same parameter only when both controllers list their parameters alike.
    /// </summary>
    private static Params ReadParams(Animator a)
    {
        var b = new List<int>();
        var f = new List<int>();
        bool hasKill = false;
        for (int i = 0; i < a.parameterCount; i++)
        {
            AnimatorControllerParameter p = a.GetParameter(i);
            // Bools past the limit fall through to the other checks, and because their type
            // doesn't match they are ignored.
            if (p.type == AnimatorControllerParameterType.Bool && b.Count < MaxBools) b.Add(p.nameHash);
            else if (p.type == AnimatorControllerParameterType.Float && f.Count < MaxFloats) f.Add(p.nameHash);
            else if (p.type == AnimatorControllerParameterType.Trigger && p.nameHash == KillHash) hasKill = true;
        }
        return new Params { Bools = b.ToArray(), Floats = f.ToArray(), HasKill = hasKill };
    }

    // ---- gathering (sender) ------------------------------------------

    public void GatherEnemies(Vector3 center)
    {
        // Resetting the cursor here means an interrupted drain starts over from the new list.
        _nearEnemies.Clear();
        _enemyCursor = 0;
        RoundManager rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null) return;
        // The game uses this layer for enemies it already draws for a viewer.
        int notRendered = Layer("EnemiesNotRendered", 23);
        foreach (EnemyAI e in rm.SpawnedEnemies)
        {
            if (e == null || e.enemyType == null || !e.gameObject.activeInHierarchy) continue;
            // Compared as 90 * 90 = 8100 so no square root is needed.
            if ((e.transform.position - center).sqrMagnitude > EnemyRange * EnemyRange) continue;
            // already on a player's view: the game shows it, we stay out of the way
            SkinnedMeshRenderer[] r = e.skinnedMeshRenderers;
            // Only the first skinned renderer is checked.
            if (r != null && r.Length > 0 && r[0] != null && r[0].gameObject.layer == notRendered) continue;
            _nearEnemies.Add(e);
            // 80 fills exactly two chunks of 40.
            if (_nearEnemies.Count >= 80) return;
        }
    }

    /// <summary>
    /// The caller needs room for up to 961 bytes at o. For example, with 55 enemies the first call
    /// writes 40 records (961 bytes), the second writes 15 (361 bytes) and the third returns 0.
    /// </summary>
    public int WriteEnemies(byte[] b, int o)
    {
        if (_enemyCursor >= _nearEnemies.Count) return 0;
        int start = o;
        int count = Mathf.Min(MaxPerPacket, _nearEnemies.Count - _enemyCursor);
        b[o++] = (byte)count;
        for (int i = 0; i < count; i++)
        {
            EnemyAI e = _nearEnemies[_enemyCursor++];
            ulong objId = 0;
            // If the id can't be read, the record goes out with id 0.
            try { objId = e.NetworkObjectId; } catch { }
            // Only the low 16 bits travel, and they become the receiver's dictionary key.
            Bytes.W16(b, o + 0, (short)(ushort)objId);
            Bytes.W32(b, o + 2, Hash(e.enemyType.enemyName));
            WritePos(b, o + 6, e.transform.position);
            b[o + 12] = Angle(e.transform.eulerAngles.y);
            b[o + 13] = (byte)(e.isEnemyDead ? 1 : 0);

            Animator a = e.creatureAnimator;
            Params p = null;
            ushort bools = 0;
            // Without a usable Animator the mask stays 0 and every float is sent as 0.
            if (a != null && a.isInitialized && a.runtimeAnimatorController != null)
            {
                int id = a.GetInstanceID();
                // Parameters are read once per Animator and reused on later writes.
                if (!_senderParams.TryGetValue(id, out p)) _senderParams[id] = p = ReadParams(a);
                // Bit j is set when the j-th cached bool is true.
                for (int j = 0; j < p.Bools.Length; j++) if (a.GetBool(p.Bools[j])) bools |= (ushort)(1 << j);
            }
            Bytes.W16(b, o + 14, (short)bools);
            for (int j = 0; j < MaxFloats; j++)
            {
                float v = p != null && j < p.Floats.Length ? a.GetFloat(p.Floats[j]) : 0f;
                // Clean clamps to ±1000, which keeps the value well inside the half-float range.
                Bytes.W16(b, o + 16 + j * 2, (short)Mathf.FloatToHalf(Clean(v)));
            }
            o += EnemySize;
        }
        return o - start;
    }

    /// <summary>
    /// Collects the items to send, skipping ragdolls, pocketed items, items in the local player's
    /// hands, items beyond 45 units, and items with no list index.
    /// </summary>
    public void GatherItems(Vector3 center, PlayerControllerB local)
    {
        _nearItems.Clear();
        _itemCursor = 0;
        // Done here because gathering runs repeatedly, which keeps the enemy parameter cache from
        // growing without limit.
        if (_senderParams.Count > 256) _senderParams.Clear();   // bounded working set
        // Scans every active GrabbableObject in the scene on each call.
        foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.itemProperties == null || g is RagdollGrabbableObject) continue;
            if (g.isPocketed) continue;
            if (g.isHeld && g.playerHeldBy == local) continue;   // shown in the player's hands already
            if ((g.transform.position - center).sqrMagnitude > ItemRange * ItemRange) continue;
            if (ItemId(g.itemProperties) == NoItem) continue;
            _nearItems.Add(g);
            // 160 fills exactly two chunks of 80.
            if (_nearItems.Count >= 160) break;
        }
    }

    /// <summary>
    /// Same chunking as WriteEnemies, with up to 80 records, that is 1 + 80 * 13 = 1041 bytes.
    /// </summary>
    public int WriteItems(byte[] b, int o)
    {
        if (_itemCursor >= _nearItems.Count) return 0;
        int start = o;
        int count = Mathf.Min(80, _nearItems.Count - _itemCursor);
        b[o++] = (byte)count;
        for (int i = 0; i < count; i++)
        {
            GrabbableObject g = _nearItems[_itemCursor++];
            ulong objId = 0;
            // An object destroyed since gathering compares equal to null. It is sent as id 0 with
            // NoItem at the origin, and the receiver then marks key 0x8000FFFF as bad.
            if (g != null) try { objId = g.NetworkObjectId; } catch { }
            Bytes.W16(b, o + 0, (short)(ushort)objId);
            // The unchecked cast keeps the 0xFFFF bit pattern as -1.
            Bytes.W16(b, o + 2, g != null ? (short)ItemId(g.itemProperties) : unchecked((short)NoItem));
            Transform t = g != null ? g.transform : null;
            WritePos(b, o + 4, t != null ? t.position : Vector3.zero);
            Vector3 e = t != null ? t.eulerAngles : Vector3.zero;
            b[o + 10] = Angle(e.x);
            b[o + 11] = Angle(e.y);
            b[o + 12] = Angle(e.z);
            o += ItemSize;
        }
        return o - start;
    }

    // ---- drawing (spectator client) ----------------------------------

    private sealed class Ghost
    {
        public GameObject Go;
        public uint Kind;          // enemy: type name hash.  item: 0x80000000 | ItemId
        public Vector3 Pos;
        public float Yaw;          // degrees
        /// <summary>
        /// Time.realtimeSinceStartup of the last record that touched this ghost.
        /// </summary>
        public float SeenAt;
        /// <summary>
        /// When false, the next Tick snaps the ghost to its target instead of easing toward it.
        /// </summary>
        public bool Placed;
        /// <summary>
        /// The previous dead flag, kept so the kill trigger fires only on the change from alive to
        /// dead.
        /// </summary>
        public bool Dead;
        public Animator Anim;
        public Params Params;
    }

    /// <summary>
    /// Keyed by the low 16 bits of the sender's network object id.
    /// </summary>
    private readonly Dictionary<ushort, Ghost> _enemies = new Dictionary<ushort, Ghost>();
    private readonly Dictionary<ushort, Ghost> _items = new Dictionary<ushort, Ghost>();
    /// Prefabs that can't be instantiated on this client: charted once, not retried every frame.
    private readonly HashSet<uint> _badKinds = new HashSet<uint>();

    private GameObject _holder;   // inactive, parents the prefabs while cloning
    /// <summary>
    /// Parent of every ghost. Its active state follows _shown, which hides or shows all ghosts at
    /// once.
    /// </summary>
    private GameObject _root;
    private GameObject _held;
    /// <summary>
    /// Id the current held clone was built for, or NoItem.
    /// </summary>
    private ushort _heldId = NoItem;

    private void EnsureRoots()
    {
        if (_holder == null)
        {
            _holder = new GameObject("LCF.GhostWorkshop");
            // Because this parent is inactive, a fresh clone under it does not awaken before Strip
            // removes its scripts.
            _holder.SetActive(false);
        }
        if (_root == null)
        {
            _root = new GameObject("LCF.Ghosts");
            // Created in the current show state so a late creation doesn't reveal hidden ghosts.
            _root.SetActive(_shown);
        }
    }

    /// <summary>
    /// False by default, so ghosts stay hidden until Show(true).
    /// </summary>
    private bool _shown;

    /// Ghosts follow the host's show-self choice, so toggling does not make
    /// them pop in and out.
    public void Show(bool on)
    {
        // Recorded so that roots created later and held items start in the same state.
        _shown = on;
        if (_root != null) _root.SetActive(on);
        if (_held != null) _held.SetActive(on);
    }

    /// <summary>
    /// Destroys every ghost and the held clone but keeps the roots and the list of bad kinds.
    /// </summary>
    public void Reset()
    {
        foreach (var g in _enemies.Values) Kill(g);
        foreach (var g in _items.Values) Kill(g);
        _enemies.Clear();
        _items.Clear();
        // Passing NoItem destroys any held clone, and the method then returns early because
        // nothing is held.
        SetHeld(NoItem, Vector3.zero, Quaternion.identity, null);
    }

    /// <summary>
    /// A later Apply call recreates the roots through EnsureRoots. Clearing _badKinds lets failed
    /// prefabs be tried again.
    /// </summary>
    public void Destroy()
    {
        Reset();
        if (_root != null) UnityEngine.Object.Destroy(_root);
        if (_holder != null) UnityEngine.Object.Destroy(_holder);
        _root = _holder = null;
        _badKinds.Clear();
    }

    /// <summary>
    /// Accepts null because Apply calls it whether or not a ghost was found.
    /// </summary>
    private static void Kill(Ghost g)
    {
        if (g != null && g.Go != null) UnityEngine.Object.Destroy(g.Go);
    }

    /// <summary>
    /// len is an end offset into d, not a count from o. Only records that fit entirely before len
    /// are read, so a truncated packet applies just its whole records.
    /// </summary>
    public void ApplyEnemies(byte[] d, int o, int len)
    {
        if (o >= len) return;
        int count = d[o++];
        float now = Time.realtimeSinceStartup;
        for (int i = 0; i < count && o + EnemySize <= len; i++, o += EnemySize)
        {
            ushort id = (ushort)Bytes.R16(d, o);
            uint kind = Bytes.R32(d, o + 2);
            // Kinds that failed to clone are dropped without touching any ghost.
            if (_badKinds.Contains(kind)) continue;
            // A new clone is needed when the id is new, its type hash changed, or its object was
            // destroyed.
            if (!_enemies.TryGetValue(id, out Ghost g) || g.Kind != kind || g.Go == null)
            {
                Kill(g);
                _enemies.Remove(id);
                // The old entry is already removed, so a changed kind at the cap still replaces
                // itself. For example, with 64 ghosts, a new id is skipped, while a changed kind
                // drops to 63 and is rebuilt.
                if (_enemies.Count >= MaxEnemyGhosts) continue;
                g = MakeEnemy(kind);
                // A failed clone blocks its kind until Destroy clears the set.
                if (g == null) { _badKinds.Add(kind); continue; }
                _enemies[id] = g;
            }
            g.Pos = ReadPos(d, o + 6);
            // One byte covers a full turn in 256 steps; for example, 64 becomes 90 degrees.
            g.Yaw = d[o + 12] * (360f / 256f);
            g.SeenAt = now;
            bool dead = (d[o + 13] & 1) != 0;
            Animator a = g.Anim;
            if (a != null && a.isInitialized && a.runtimeAnimatorController != null)
            {
                // Read from the clone's own Animator once, after it is initialized.
                if (g.Params == null) g.Params = ReadParams(a);
                ushort bools = (ushort)Bytes.R16(d, o + 14);
                // Bits past the clone's bool count are ignored.
                for (int j = 0; j < g.Params.Bools.Length; j++) a.SetBool(g.Params.Bools[j], (bools & (1 << j)) != 0);
                for (int j = 0; j < g.Params.Floats.Length; j++)
                    a.SetFloat(g.Params.Floats[j], Clean(Mathf.HalfToFloat((ushort)Bytes.R16(d, o + 16 + j * 2))));
                // A ghost created while already dead fires the trigger too, because Dead starts
                // out false.
                if (dead && !g.Dead && g.Params.HasKill) a.SetTrigger(KillHash);
            }
            // Updated even when there is no Animator, so a later Animator doesn't replay an old
            // death.
            g.Dead = dead;
        }
    }

    public void ApplyItems(byte[] d, int o, int len)
    {
        if (o >= len) return;
        int count = d[o++];
        float now = Time.realtimeSinceStartup;
        for (int i = 0; i < count && o + ItemSize <= len; i++, o += ItemSize)
        {
            ushort id = (ushort)Bytes.R16(d, o);
            ushort itemId = (ushort)Bytes.R16(d, o + 2);
            // Items get the top bit set so their ids sit in the same bad-kind set as enemy hashes.
            uint key = 0x80000000u | itemId;
            if (_badKinds.Contains(key)) continue;
            if (!_items.TryGetValue(id, out Ghost g) || g.Kind != key || g.Go == null)
            {
                Kill(g);
                _items.Remove(id);
                if (_items.Count >= MaxItemGhosts) continue;
                GameObject go = MakeItem(itemId);
                if (go == null) { _badKinds.Add(key); continue; }
                g = new Ghost { Go = go, Kind = key };
                _items[id] = g;
            }
            g.SeenAt = now;
            // Items are placed directly from each record with no smoothing, unlike enemies.
            g.Go.transform.SetPositionAndRotation(
                ReadPos(d, o + 4),
                Quaternion.Euler(d[o + 10] * (360f / 256f), d[o + 11] * (360f / 256f), d[o + 12] * (360f / 256f)));
            // Brings back an item that Tick hid after a timeout.
            if (!g.Go.activeSelf) g.Go.SetActive(true);
        }
    }

    /// The host's held item, drawn in this client's own hands.
    public void SetHeld(ushort item, Vector3 relPos, Quaternion relRot, Transform cam)
    {
        // Rebuilds when the id changes, or when an item is wanted but no clone exists. If cam was
        // null on a change, _heldId is already updated, so the second condition retries on the
        // next call.
        if (item != _heldId || (item != NoItem && _held == null))
        {
            if (_held != null) UnityEngine.Object.Destroy(_held);
            _held = null;
            _heldId = item;
            // Shares bad-kind keys with item ghosts, so a prefab that failed there isn't tried
            // here.
            if (item != NoItem && cam != null && !_badKinds.Contains(0x80000000u | item))
            {
                _held = MakeItem(item);
                if (_held == null) _badKinds.Add(0x80000000u | item);
                else
                {
                    _held.name = "LCF.GhostHeld";
                    // SetParent with worldPositionStays false, so relPos and relRot are read as
                    // camera-local values.
                    _held.transform.SetParent(cam, false);
                }
            }
        }
        if (_held == null) return;
        // Follows the camera if a different one is passed later.
        if (cam != null && _held.transform.parent != cam) _held.transform.SetParent(cam, false);
        _held.transform.localPosition = relPos;
        _held.transform.localRotation = relRot;
        // Kept in step with Show on every call.
        if (_held.activeSelf != _shown) _held.SetActive(_shown);
    }

    /// <summary>
    /// Moves enemy ghosts a fraction k of the way to their targets. The remaining gap after time T
    /// is exp(-14T) whatever the frame rate; at 60 fps, k ≈ 0.208.
    /// </summary>
    public void Tick(float dt)
    {
        float now = Time.realtimeSinceStartup;
        float k = 1f - Mathf.Exp(-14f * dt);   // ~70 ms to settle on a new pose
        foreach (Ghost g in _enemies.Values)
        {
            if (g.Go == null) continue;
            // An enemy counts as alive if a record arrived within the last 0.7 s.
            bool alive = now - g.SeenAt < EnemyTimeout;
            // Resetting Placed makes a ghost that reappears snap into place instead of gliding
            // from where it vanished.
            if (g.Go.activeSelf != alive) { g.Go.SetActive(alive); g.Placed = false; }
            if (!alive) continue;
            Transform t = g.Go.transform;
            var target = Quaternion.Euler(0, g.Yaw, 0);
            // Snaps when the gap is over 5 units (25 squared) or the ghost is newly placed.
            if (!g.Placed || (t.position - g.Pos).sqrMagnitude > 5f * 5f)
            {
                t.SetPositionAndRotation(g.Pos, target);
                g.Placed = true;
            }
            else t.SetPositionAndRotation(Vector3.Lerp(t.position, g.Pos, k), Quaternion.Slerp(t.rotation, target, k));
        }
        // Items are only hidden after 2.4 s, never destroyed here, so a record can show them
        // again.
        foreach (Ghost g in _items.Values)
        {
            if (g.Go == null || !g.Go.activeSelf) continue;
            if (now - g.SeenAt > ItemTimeout) g.Go.SetActive(false);
        }
    }

    // ---- cloning ------------------------------------------------------

    private Ghost MakeEnemy(uint kind)
    {
        // Any exception is logged and null is returned, and the caller then marks the kind as bad.
        try
        {
            EnemyType et = EnemyByHash(kind);
            if (et == null) return null;
            EnsureRoots();
            // Instantiated under the inactive holder so Strip runs before anything wakes.
            GameObject go = UnityEngine.Object.Instantiate(et.enemyPrefab, _holder.transform);
            go.name = "LCF.Ghost " + et.enemyName;
            // Read before Strip, because Strip destroys the EnemyAI script. The Animator it points
            // to is not a MonoBehaviour and survives.
            EnemyAI ai = go.GetComponentInChildren<EnemyAI>(true);
            Animator a = ai != null ? ai.creatureAnimator : null;
            // off the Enemies layer so no scanner charts it or spots it as a new spawn
            Strip(go, EnemiesLayer, false);
            // Falls back to the first Animator in the children, inactive ones included.
            if (a == null) a = go.GetComponentInChildren<Animator>(true);
            // The clone moves to the root only after stripping, and it becomes visible when the
            // root is active.
            go.transform.SetParent(_root.transform, false);
            go.SetActive(true);
            return new Ghost { Go = go, Kind = kind, Anim = a };
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"LCF spectate: no ghost for enemy {kind:x8}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Same sequence as MakeEnemy, but returns just the object and turns lights off.
    /// </summary>
    private GameObject MakeItem(ushort id)
    {
        try
        {
            // An id past the item list, NoItem included, ends here with null.
            Item item = ItemById(id);
            if (item == null || item.spawnPrefab == null) return null;
            EnsureRoots();
            GameObject go = UnityEngine.Object.Instantiate(item.spawnPrefab, _holder.transform);
            go.name = "LCF.Ghost " + item.itemName;
            // off the Props layer (same reason)
            Strip(go, PropsLayer, true);
            go.transform.SetParent(_root.transform, false);
            go.SetActive(true);
            return go;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"LCF spectate: no ghost for item {id}: {e.Message}");
            return null;
        }
    }

    /// Assemblies whose behaviours only draw and animate, safe to keep on a clone.
    private static bool Keep(MonoBehaviour mb)
    {
        // Matched by assembly-name prefix. Scripts from any other assembly are stripped, and the
        // Netcode NetworkObject is handled separately.
        string asm = mb.GetType().Assembly.GetName().Name;
        return asm.StartsWith("UnityEngine") || asm.StartsWith("Unity.RenderPipelines")
            || asm.StartsWith("Unity.TextMeshPro") || asm.StartsWith("Unity.VisualEffectGraph");
    }

    /// Reduces a prefab clone to its drawable body.
    private static void Strip(GameObject go, int fromLayer, bool lightsOff)
    {
        // Snapshot taken once. Entries destroyed later compare equal to null, which each loop
        // checks.
        Component[] all = go.GetComponentsInChildren<Component>(true);

        // 1. Every script the game wrote keeps references that Unity nulls when a sibling
        //    is removed, so destroying "everything but Animator/renderers" leaves the rest
        //    holding null. Only scripts that draw or animate survive. Three passes, since a
        //    script can be [RequireComponent]d by one removed earlier in the list.
        for (int pass = 0; pass < 3; pass++)
            for (int i = all.Length - 1; i >= 0; i--)
            {
                Component c = all[i];
                // NetworkObject is held back here and removed in step 2, after the other scripts
                // are gone.
                if (c == null || c is Unity.Netcode.NetworkObject) continue;
                if (!(c is MonoBehaviour mb) || Keep(mb)) continue;
                // Immediate destruction, because later passes and activation happen in this same
                // call, before a deferred Destroy would take effect.
                UnityEngine.Object.DestroyImmediate(c);
            }

        // 2. the ids the game uses to decide what a player / net entity is
        for (int i = all.Length - 1; i >= 0; i--)
            if (all[i] != null && all[i] is Unity.Netcode.NetworkObject) UnityEngine.Object.DestroyImmediate(all[i]);

        // 3. anything that keeps the clone simulating, filtering or listening
        for (int pass = 0; pass < 5; pass++)
            for (int i = all.Length - 1; i >= 0; i--)
            {
                Component c = all[i];
                // Transforms must stay, and any MonoBehaviour left has already passed Keep.
                if (c == null || c is Transform || c is MonoBehaviour) continue;
                string t = c.GetType().Name;
                // Each pass removes one group, so filters and joints go before the audio
                // components and rigidbodies they attach to. Navigation types are matched by name.
                bool kill = pass switch
                {
                    0 => t.StartsWith("Audio") && t.EndsWith("Filter"),
                    1 => c is AudioSource || c is AudioListener || c is Joint,
                    2 => c is Collider,
                    3 => c is Rigidbody,
                    _ => t == "NavMeshAgent" || t == "NavMeshObstacle" || t == "OcclusionPortal",
                };
                if (kill) UnityEngine.Object.DestroyImmediate(c);
            }

        foreach (Component c in all)
        {
            if (c == null) continue;
            if (c is Animator an)
            {
                // No animation events reach handlers, root motion can't fight Tick's positioning,
                // and clips keep playing off screen.
                an.fireEvents = false;
                an.applyRootMotion = false;
                an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                continue;
            }
            if (lightsOff && c is Light lt) { lt.enabled = false; continue;}      // scrap glows only
            // scripted colliders and raycast proxies the game fires at live on given layers
            if (c is Transform tr && tr.gameObject.layer == fromLayer) tr.gameObject.layer = 0;
        }
    }

    /// <summary>
    /// NaN and infinity become 0, and other values are clamped to ±1000.
    /// </summary>
    private static float Clean(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : Mathf.Clamp(v, -1000f, 1000f);

    /// 1/32-unit fixed point: +/-1024 units in 48 bits.
    private static void WritePos(byte[] b, int o, Vector3 p)
    {
        // For example, x = 12.34 is written as round(394.88) = 395 and read back as 12.34375.
        Bytes.W16(b, o + 0, ToFixed(p.x));
        Bytes.W16(b, o + 2, ToFixed(p.y));
        Bytes.W16(b, o + 4, ToFixed(p.z));
    }

    private static Vector3 ReadPos(byte[] b, int o) =>
        new Vector3(Bytes.R16(b, o) / 32f, Bytes.R16(b, o + 2) / 32f, Bytes.R16(b, o + 4) / 32f);

    /// <summary>
    /// NaN becomes 0, and values past about ±1024 clamp to the short range.
    /// </summary>
    private static short ToFixed(float v) =>
        float.IsNaN(v) ? (short)0 : (short)Mathf.Clamp(Mathf.RoundToInt(v * 32f), short.MinValue, short.MaxValue);

    /// <summary>
    /// Wraps into [0, 360) and scales to 256 steps. For example, -90 becomes 270 and then 192,
    /// while 359.9 rounds to 256, which &amp; 0xFF turns into 0.
    /// </summary>
    public static byte Angle(float degrees) => (byte)(Mathf.RoundToInt(Mathf.Repeat(degrees, 360f) * 256f / 360f) & 0xFF);
}
