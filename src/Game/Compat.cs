using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LCF.Game;

/// <summary>
///     Reflection over LethalCompany’s game assembly. An update that renames a member makes the old code fail to compile;
///     this returns the fallback instead. Types and members that do not resolve are cached as null.
/// </summary>
public static class Compat
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Null results are cached as well, so a missing member costs one lookup per type and name.
    /// Methods are not cached here.
    /// </summary>
    private static readonly Dictionary<(Type Type, string Name), MemberInfo?> Members = new();
    private static readonly Dictionary<string, Type?> Types = new();
    private static readonly BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public static int GameVersion
    {
        // Gives 0 when the manager is absent or reading it throws.
        get { try { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.gameVersionNum : 0; } catch { return 0; } }
    }

    /// <summary>
    ///     Resolve once. A removed type returns null and every caller handles that.
    /// </summary>
    public static Type? TypeOf(string name)
    {
        // A name that does not resolve is stored as null, so TypeByName runs only once per name.
        if (Types.TryGetValue(name, out var cached)) return cached;
        return Types[name] = AccessTools.TypeByName(name);
    }

    private static MemberInfo? Find(Type? t, string name)
    {
        if (t == null) return null;
        var key = (t, name);
        if (Members.TryGetValue(key, out var cached)) return cached;
        // When a field and a property share a name, the field wins.
        MemberInfo? m = t.GetField(name, All);
        m ??= t.GetProperty(name, All);
        return Members[key] = m;
    }

    /// <summary>Whether the type has this member at all, for branching on a version we know to differ.</summary>
    public static bool Has(Type? t, string member) => Find(t, member) != null || (t != null && t.GetMethods(All).Any(x => x.Name == member));

    public static object? Get(object? o, string member)
    {
        if (o == null) return null;
        try
        {
            switch (Find(o.GetType(), member))
            {
                case FieldInfo f: return f.GetValue(o);
                case PropertyInfo p when p.CanRead: return p.GetValue(o);
            }
        }
        catch (Exception e) { Plugin.Log.LogDebug($"Compat.Get {member}: {e.Message}"); }
        return null;
    }

    /// <summary>
    /// The boxed value must be exactly T. An int member read as long gives the fallback.
    /// </summary>
    public static T Get<T>(object? o, string member, T fallback = default) => Get(o, member) is T v ? v : fallback;

    public static void Set(object? o, string member, object? value)
    {
        if (o == null) return;
        try
        {
            switch (Find(o.GetType(), member))
            {
                case FieldInfo f: f.SetValue(o, value); break;
                case PropertyInfo p when p.CanWrite: p.SetValue(o, value); break;
            }
        }
        catch (Exception e) { Plugin.Log.LogDebug($"Compat.Set {member}: {e.Message}"); }
    }

    /// <summary>
    ///     Methods are matched on name, declared arity and argument types, because the game carries more than one
    ///     method with the same name. A candidate whose surplus parameters all have defaults can be completed; an
    ///     overload with a mandatory surplus parameter cannot be guessed. Pass a Type to call a static member without
    ///     an instance.
    /// </summary>
    public static object? Call(object? o, string method, params object[]? args)
    {
        if (o == null) return null;
        // Passing a Type means a static call with a null target, so instance methods of
        // System.Type cannot be reached this way.
        var t = o is Type tt ? tt : o.GetType();
        var target = o is Type ? null : o;
        // A lone null literal passed as the argument list binds to args itself, so it becomes an
        // empty list rather than one null argument.
        args ??= Array.Empty<object>();
        // Candidates need the name, no open generic parameters, every given argument matching its
        // parameter by position, and defaults on all the rest. A null argument matches only a
        // reference or Nullable parameter. The shortest fitting signature wins, so Call(sor,
        // "GetValueOfAllScrap", true, false) takes a two-parameter overload over a three-parameter
        // one with a default third.
        var m = t.GetMethods(All).Where(x => x.Name == method)
            .Select(x => (M: x, P: x.GetParameters()))
            .Where(c => !c.M.ContainsGenericParameters && c.P.Length >= args.Length
                && c.P.Skip(args.Length).All(p => p.HasDefaultValue)
                && c.P.Take(args.Length).Select((p, i) => args[i] == null ? !p.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.ParameterType) != null : p.ParameterType.IsInstanceOfType(args[i])).All(matches => matches))
            .OrderBy(c => c.P.Length).Select(c => c.M).FirstOrDefault();
        if (m == null) return null;
        var p = m.GetParameters();
        var all = new object?[p.Length];
        // Parameters past the given arguments receive their declared defaults.
        for (var i = 0; i < p.Length; i++) all[i] = i < args.Length ? args[i] : p[i].DefaultValue;
        try
        {
            // Only exceptions thrown inside the called method are logged and turned into null.
            // Binding errors still propagate.
            return m.Invoke(target, all);
        }
        catch (TargetInvocationException e)
        {
            Plugin.Log.LogWarning($"Compat.Call {t.Name}.{method}: {e.InnerException?.Message ?? e.Message}");
            return null;
        }
    }

    public static int Int(object? o, string member, int fallback = -1)
    {
        var v = Get(o, member);
        // Only a plain int or a NetworkVariable<int> is read. Any other type, including long or
        // short, gives the fallback of -1 by default.
        return v switch { int i => i, NetworkVariable<int> nv => nv.Value, _ => fallback };
    }

    public static float Number(object? o, string member, float fallback = 0f)
    {
        var v = Get(o, member);
        // Accepts any convertible numeric value. Null or an unconvertible value gives the
        // fallback.
        try { return v == null ? fallback : Convert.ToSingle(v); } catch { return fallback; }
    }

    public static Vector3 RandomNavMeshPosition(RoundManager rm, Vector3 position, float radius, System.Random random, int mask = -1)
    {
        // When the call fails or returns no Vector3, the input position comes back unchanged.
        return Call(rm, nameof(RoundManager.GetRandomNavMeshPositionInBoxPredictable), position, radius, new NavMeshHit(), random, mask) is Vector3 v ? v : position;
    }

    /// <summary>
    ///     The value of the scrap on the ship, without what rests on a detached cruiser.
    /// </summary>
    public static int ShipScrapValue(StartOfRound sor)
    {
        if (sor == null) return 0;
        if (Call(sor, nameof(StartOfRound.GetValueOfAllScrap), true, false) is int ship)
        {
            // The game's total includes scrap on a detached cruiser that still counts as in the ship room, so take it back out.
            foreach (var g in InDetachedCruiser()) if (g.isInShipRoom && !Get(g, "deactivated", false) && !g.itemUsedUp) ship -= g.scrapValue;
            // Clamped so subtracting cruiser scrap never reports a negative total.
            return Mathf.Max(0, ship);
        }
        // This path runs only when the game call does not return an int.
        var total = 0;
        var away = new HashSet<GrabbableObject>(InDetachedCruiser());
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || away.Contains(g)) continue;
            if (!(g.isInShipRoom || g.isInElevator)) continue;
            // Scrap held by a player outside the hangar room does not count.
            if (g.isHeld && g.playerHeldBy != null && !g.playerHeldBy.isInHangarShipRoom) continue;
            total += g.scrapValue;
        }
        return total;
    }

    /// <summary>Number of scrap items on the ship, excluding bodies.</summary>
    public static int ShipScrapCount(StartOfRound sor)
    {
        if (sor == null) return 0;
        var count = 0;
        var away = new HashSet<GrabbableObject>(InDetachedCruiser());
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            // Bodies are left out of the count, but ShipScrapValue still adds their value.
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || g is RagdollGrabbableObject || away.Contains(g)) continue;
            if (!(g.isInShipRoom || g.isInElevator)) continue;
            if (g.isHeld && g.playerHeldBy != null && !g.playerHeldBy.isInHangarShipRoom) continue;
            count++;
        }
        return count;
    }

    // Every cruiser, with whether it is still intact and whether it is held by the ship's magnet.
    private static List<(Transform T, bool Intact, bool Magnetized)> Cruisers()
    {
        var list = new List<(Transform, bool, bool)>();
        var type = TypeOf("VehicleController");
        if (type == null) return list;
        // If either field is missing, every cruiser reads as intact and not magnetized.
        var destroyed = type.GetField("carDestroyed", Inst);
        var magneted = type.GetField("magnetedToShip", Inst);
        foreach (var o in UnityEngine.Object.FindObjectsOfType(type))
        {
            // The null check also drops destroyed Unity objects.
            if (o is not Component c || c == null) continue;
            var wrecked = destroyed != null && destroyed.GetValue(c) is bool b && b;
            var magnetized = magneted != null && magneted.GetValue(c) is bool attached && attached;
            list.Add((c.transform, !wrecked, magnetized));
        }
        return list;
    }

    // Every loose piece of scrap that rests on a cruiser not held by the ship's magnet.
    internal static IEnumerable<GrabbableObject> InDetachedCruiser()
    {
        // Wrecked cruisers are included here as long as the magnet does not hold them.
        var away = Cruisers().FindAll(x => !x.Magnetized);
        if (away.Count == 0) yield break;
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || g.isHeld) continue;
            foreach (var (t, _, _) in away)
            {
                // An item under several cruiser transforms is yielded only once.
                if (!g.transform.IsChildOf(t)) continue;
                yield return g;
                break;
            }
        }
    }
    private static IEnumerable<GrabbableObject> CruiserLoad()
    {
        // This includes detached intact cruisers, whose loose scrap is what ShipScrapValue
        // subtracted, so a piece is counted on only one side.
        var cars = Cruisers().FindAll(x => x.Intact);
        if (cars.Count == 0) yield break;
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || g.isHeld) continue;
            foreach (var (t, _, attached) in cars)
            {
                if (!g.transform.IsChildOf(t)) continue;
                // On a magnetized cruiser, a piece that counts as in the ship is already part of the ship total.
                if (attached && (g.isInShipRoom || g.isInElevator)) break;
                yield return g;
                break;
            }
        }
    }
    /// <summary>Number of scrap items carried by intact cruisers, excluding bodies.</summary>
    public static int CruiserScrapCount()
    {
        var n = 0;
        // Bodies are left out of the count but still add to CruiserScrapValue.
        foreach (var g in CruiserLoad()) if (g is not RagdollGrabbableObject) n++;
        return n;
    }

    /// <summary>Value of the scrap carried by intact cruisers.</summary>
    public static int CruiserScrapValue()
    {
        var total = 0;
        foreach (var g in CruiserLoad()) total += g.scrapValue;
        return total;
    }

    public static bool HasComponent(Item i, string typeName)
    {
        var t = TypeOf(typeName);
        return t != null && i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent(t) != null;
    }

    public static bool Is(object? o, string typeName) => TypeOf(typeName) is { } t && o != null && t.IsInstanceOfType(o);

    public static bool HasCruiser => TypeOf("VehicleController") != null;

    // Spawn a cruiser at the ship's magnet and attach it there.
    public static Component? SpawnCruiser(StartOfRound sor)
    {
        if (!HasCruiser || sor == null) return null;
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        var buyable = Get(terminal, "buyableVehicles") as Array;
        var prefab = buyable != null && buyable.Length > 0 ? Get(buyable.GetValue(0), "vehiclePrefab") as GameObject : null;
        if (prefab == null) { Plugin.Log.LogWarning("Cruiser prefab not found"); return null; }
        // Returns before any magnet state changes when a vehicle is already attached.
        if (Get(sor, "attachedVehicle") != null) return null; // one is already attached
        Call(sor, nameof(StartOfRound.SetMagnetOn), true);
        var lever = Get(sor, "magnetLever");
        Set(lever, "initialBoolState", true);
        Set(lever, "setInitialState", true);
        Call(lever, "SetInitialState");
        var point = Get(sor, "magnetPoint") as Transform;
        var vehicles = Get(RoundManager.Instance, "VehiclesContainer") as Transform;
        // Five units ahead of the magnet point, or the elevator position when there is no magnet
        // point.
        var at = point != null ? point.position + point.forward * 5f : sor.elevatorTransform.position;
        // A null container leaves the cruiser at the scene root.
        var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity, vehicles);
        var vc = go.GetComponent(TypeOf("VehicleController")!);
        // The ship's attachment fields are set before the network spawn.
        Set(sor, "attachedVehicle", vc);
        Set(sor, "isObjectAttachedToMagnet", true);
        go.GetComponent<NetworkObject>()?.Spawn(destroyWithScene: false);
        return vc;
    }

    // Magnetize the cruiser if it is not yet, then turn its ignition on for the local player.
    public static void StartCruiserEngine(Component? vc)
    {
        if (vc == null) return;
        if (!Get(vc, "magnetedToShip", false)) Call(vc, "StartMagneting");
        Call(vc, "SetIgnition", true);
        // The unsigned client id is cast to int for the RPC argument.
        Call(vc, "StartIgnitionServerRpc", (int)GameNetworkManager.Instance.localPlayerController.playerClientId);
    }

    private static bool Get(object? o, string member, bool fallback) => Get<bool>(o, member, fallback);

    public static void ChatMessage(string text, string name = "")
    {
        if (HUDManager.Instance != null)
            Call(HUDManager.Instance, "AddChatMessage", text, name);
    }

    /// <summary>
    ///     HostSettings built from the first constructor that takes a name and a visibility flag. Further arguments take
    ///     their declared default, an empty string or null. Null is returned when no constructor fits.
    /// </summary>
    public static HostSettings? NewHostSettings(string name, bool isPublic)
    {
        // The first constructor returned that fits is used.
        foreach (var c in typeof(HostSettings).GetConstructors(All))
        {
            var p = c.GetParameters();
            if (p.Length < 2 || p[0].ParameterType != typeof(string) || p[1].ParameterType != typeof(bool)) continue;
            var a = new object?[p.Length];
            a[0] = name;
            a[1] = isPublic;
            for (var i = 2; i < p.Length; i++)
                a[i] = p[i].HasDefaultValue ? p[i].DefaultValue : p[i].ParameterType == typeof(string) ? "" : null!;
            return (HostSettings)c.Invoke(a);
        }
        return null;
    }

    /// <summary>
    ///     ES3's generic method is reached here rather than at a statically typed call site, so the same body
    ///     compiles and runs against every build.
    /// </summary>
    public static void SaveKey<T>(string file, string key, T value)
    {
        var t = TypeOf("ES3");
        // ES3 takes (key, value, file), while SaveKey takes (file, key, value).
        var save = t?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "Save" && m.IsGenericMethodDefinition && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(string) && m.GetParameters()[2].ParameterType == typeof(string));
        // A missing save method throws, whereas DeleteSave returns quietly when ES3 is absent.
        if (save == null) throw new Exception("ES3.Save<T>(string, T, string) not found");
        save.MakeGenericMethod(typeof(T)).Invoke(null, new object[] { key, value, file });
    }

    /// <summary>Remove a save file, but only if ES3 reports that it exists.</summary>
    public static void DeleteSave(string file)
    {
        var t = TypeOf("ES3");
        if (t == null) return;
        var exists = t.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "FileExists" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
        var del = t.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "DeleteFile" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
        // Deletes only when FileExists returns a bool true.
        if (exists != null && del != null && exists.Invoke(null, new object[] { file }) is true) del.Invoke(null, new object[] { file });
    }

    // TimeOfDay.currentWeatherVariable is read through reflection and converted, so any numeric type works.
    public static float WeatherVariable(TimeOfDay tod)
    {
        var v = Get(tod, nameof(TimeOfDay.currentWeatherVariable));
        try { return v == null ? 0f : Convert.ToSingle(v); } catch { return 0f; }
    }

    /// <summary>Lobby with its id set, for reading the host's settings through GetLobbyData. A constructor taking
    /// the id is used when there is one; otherwise the id is written into a default value.</summary>
    public static Lobby MakeLobby(ulong id)
    {
        var steamId = new Steamworks.SteamId { Value = id };
        var t = typeof(Lobby);
        var ctor = t.GetConstructor(All, null, new[] { typeof(Steamworks.SteamId) }, null);
        if (ctor != null) return (Lobby)ctor.Invoke(new object[] { steamId });
        // The Lobby is boxed so the setter changes this one copy, and the unboxing below returns
        // the changed value.
        object shell = default(Lobby);
        var set = t.GetProperty(nameof(Lobby.Id), All)?.GetSetMethod(true); // the setter is not public, so GetSetMethod needs nonPublic
        // Without a setter, the field behind Id is written instead.
        if (set != null) set.Invoke(shell, new object[] { steamId });
        else t.GetField("<Id>k__BackingField", All)?.SetValue(shell, steamId);
        return (Lobby)shell;
    }
}

public sealed class CorpseCamera : MonoBehaviour
{
    private PlayerControllerB? _player;
    private StartOfRound? _round;
    private MatchSession? _match;
    private Transform? _anchor;
    private Transform? _savedPivot;
    private PlayerControllerB? _savedTarget;
    private float _savedTimer;
    private bool _savedOverride;
    private bool _savedBegun;
    internal bool Holds(PlayerControllerB? player) => _player != null && _player == player;
    internal void BeforePlayerCamera(PlayerControllerB? player)
    {
        // Lets the hold be applied on demand before this component's own LateUpdate, but only for
        // the player being held.
        if (Holds(player)) LateUpdate();
    }
    public void Begin()
    {
        // Ending any earlier hold first restores the game's values, so the saved values are never
        // our own overrides.
        End();
        var player = GameNetworkManager.Instance?.localPlayerController;
        var round = StartOfRound.Instance;
        var match = Core.I?.Match;
        // Holds only for a dead local player in a match who is not a spectator or eliminated.
        if (player == null || round == null || match == null || !player.isPlayerDead || match.IsSpectator || match.Eliminated || GameDirector.SpectatorClient) return;
        _player = player;
        _round = round;
        _match = match;
        // Remember the values the game owns for the spectate camera, then give every camera update an anchor
        // of our own.
        _savedPivot = Compat.Get(player, "overrideGameOverSpectatePivot") as Transform;
        _savedTimer = player.isInGameOverAnimation;
        _savedBegun = player.hasBegunSpectating;
        _savedTarget = player.spectatedPlayerScript;
        _savedOverride = round.overrideSpectateCamera;
        _anchor = new GameObject("LCF.CorpseCameraPivot").transform;
        // Starts at the death position, or at the player's transform when that value is not a
        // Vector3.
        _anchor.position = Compat.Get(player, "positionOfDeath", player.transform.position);
        HoldView();
    }
    private void LateUpdate()
    {
        if (_player == null) return;
        // Any change of match, round or state releases the camera and restores the saved values.
        if (!GameDirector.Active || Core.I.Match != _match || _match!.Decided || _match.Eliminated || _match.IsSpectator || GameDirector.SpectatorClient || _round != StartOfRound.Instance || _round.shipIsLeaving || !_player.isPlayerDead)
        {
            End();
            return;
        }
        HoldView();
    }
    // Keep the game's spectate camera and its controls, but put its pivot at the player's own body rather than
    // letting the game move it elsewhere.
    private void HoldView()
    {
        var body = _player!.deadBody;
        // The anchor follows the body's first part only while the body is active. Otherwise it
        // stays where it last was.
        if (body != null && body.gameObject.activeSelf && body.bodyParts != null && body.bodyParts.Length != 0 && body.bodyParts[0] != null) _anchor!.position = body.bodyParts[0].position;
        Compat.Set(_player, "overrideGameOverSpectatePivot", _anchor);
        // These values are written every frame, not once, so anything that changes them between
        // frames is put back.
        _player.isInGameOverAnimation = 2f;
        _player.hasBegunSpectating = false;
        _player.spectatedPlayerScript = null;
        // Switches to game-over mode only when it is not already in place, rather than every
        // frame.
        if (_round!.overrideSpectateCamera || _round.spectateCamera.transform.parent != _player.spectateCameraPivot) _round.SetSpectateCameraToGameOverMode(false, _player);
        // The pivot is moved after the mode switch.
        _player.spectateCameraPivot.position = _anchor!.position;
        Compat.Call(_player, "RaycastSpectateCameraAroundPivot");
    }
    public void End()
    {
        if (_player != null)
        {
            Compat.Set(_player, "overrideGameOverSpectatePivot", _savedPivot);
            _player.isInGameOverAnimation = _savedTimer;
            _player.hasBegunSpectating = _savedBegun;
            _player.spectatedPlayerScript = _savedTarget;
            // Spectate mode is restored only if the same round object still exists.
            if (_round != null && _round == StartOfRound.Instance) _round.SetSpectateCameraToGameOverMode(_savedOverride, _player);
        }
        if (_anchor != null) Destroy(_anchor.gameObject);
        _player = null;
        _round = null;
        _match = null;
        _anchor = _savedPivot = null;
        _savedTarget = null;
    }
    /// <summary>
    /// Destroying the component also restores the game's values.
    /// </summary>
    private void OnDestroy() => End();
}
