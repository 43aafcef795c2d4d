/*
 * Maps ship-floor points between saved layout values, ship-local coordinates and a normalized
 * diagram, and adds match-time hooks around the game. Harmony patches filter invalid placeable
 * objects before the unlockable sync RPCs and keep the voice module muted while the local player
 * spectates or has no teammates. The voice mute is refreshed from StartOfRound.Update. Respawn
 * protection and the idle timer tie their static state to the current MatchSession object and its
 * MatchId, and each class clears that state through its Reset.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace LCF.Game
{
    // Ship floor footprint in ship-local coordinates, with conversions between
    // saved layout points, local positions and the normalized diagram.
    public static class ShipFloor
    {
        public const float MinX = -7.0973f, MaxX = 9.830703f;
        public const float MinZ = -9.58163f, MaxZ = -3.8018f;
        /// <summary>
        /// Width spans Z and Length spans X, so AspectRatio is about 5.78 / 16.93 ≈ 0.34.
        /// </summary>
        public const float Width = MaxZ - MinZ, Length = MaxX - MinX;

        // The floor narrows between Shoulder and Bridge along X. Keep a 0.5-unit
        // clearance from the edges.
        public const float FloorHeight = -0.04f;
        const float Shoulder = 2.351f, Bridge = 4.57f, Clearance = .5f;
        const float BodyMinZ = -8.83697f, BodyMaxZ = -4.5791f;
        public static float AspectRatio => Width / Length;

        /// <summary>
        /// Saved y picks the position along X inside the clearance margin. Saved x then picks
        /// across the Z range open at that X, from the max-Z edge (0) to the min-Z edge (1). For
        /// example, saved (0, 0) gives x = -6.5973, which lies in the body section, and z = -4.5791
        /// - 0.5 = -5.0791.
        /// </summary>
        public static Vector2 ToLocal(Vector2 saved)
        {
            float x = Mathf.Lerp(MinX + Clearance, MaxX - Clearance, Safe(saved.y));
            float min, max; CrossSection(x, out min, out max);
            return new Vector2(x, Mathf.Lerp(max - Clearance, min + Clearance, Safe(saved.x)));
        }

        /// <summary>
        /// Inverse of ToLocal. The cross-section is taken at the clamped X so the round trip agrees
        /// with ToLocal. InverseLerp clamps, so points off the floor come back as the nearest saved
        /// value in 0..1.
        /// </summary>
        public static Vector2 FromLocal(Vector2 local)
        {
            float lengthT = Mathf.InverseLerp(MinX + Clearance, MaxX - Clearance, local.x);
            float min, max;
            CrossSection(Mathf.Lerp(MinX + Clearance, MaxX - Clearance, lengthT), out min, out max);
            return new Vector2(Mathf.InverseLerp(max - Clearance, min + Clearance, local.y), lengthT);
        }

        // Diagram x runs along ship local -Z; diagram y runs along ship local +X.
        public static Vector2 ToDiagram(Vector2 local) => new Vector2(
            Mathf.InverseLerp(MaxZ, MinZ, local.y),
            Mathf.InverseLerp(MinX, MaxX, local.x));

        /// <summary>
        /// Same mapping as ToDiagram but unclamped, so points outside the bounding box give values
        /// below 0 or above 1. For example, local z = MaxZ gives diagram x 0 and z = MinZ gives 1.
        /// </summary>
        public static Vector2 ToDiagramUnclamped(Vector2 local) => new Vector2(
            (MaxZ - local.y) / Width, (local.x - MinX) / Length);

        /// <summary>
        /// Inverse of ToDiagram over the full bounding rectangle, ignoring the narrowed body and
        /// the clearance. Lerp clamps, so values outside 0..1 land on the box edge.
        /// </summary>
        public static Vector2 FromDiagram(Vector2 diagram) => new Vector2(
            Mathf.Lerp(MinX, MaxX, diagram.y), Mathf.Lerp(MaxZ, MinZ, diagram.x));

        /// <summary>
        /// InverseLerp clamps t to 0 at or below Shoulder and to 1 at or above Bridge, giving the
        /// body range, then a linear taper, then the full range. At the midpoint x = 3.4605, t =
        /// 0.5 gives minZ ≈ -9.209 and maxZ ≈ -4.190.
        /// </summary>
        static void CrossSection(float x, out float minZ, out float maxZ)
        {
            float t = Mathf.InverseLerp(Shoulder, Bridge, x);
            minZ = Mathf.Lerp(BodyMinZ, MinZ, t);
            maxZ = Mathf.Lerp(BodyMaxZ, MaxZ, t);
        }

        /// <summary>
        /// Non-finite values fall back to the center 0.5, and the rest are clamped so ToLocal stays
        /// on the floor.
        /// </summary>
        static float Safe(float value) =>
            float.IsNaN(value) || float.IsInfinity(value) ? .5f : Mathf.Clamp01(value);

        // The narrower body, chamfered bridge, and wider rear section in one
        // footprint. Coordinates are ship-local (x, z) points.
        public static IReadOnlyList<Vector2> Outline { get; } = System.Array.AsReadOnly(new[]
        {
            new Vector2(-7.09f, BodyMinZ), new Vector2(Shoulder, BodyMinZ),
            new Vector2(Bridge, MinZ), new Vector2(MaxX, MinZ),
            new Vector2(MaxX, MaxZ), new Vector2(Bridge, MaxZ),
            new Vector2(Shoulder, BodyMaxZ), new Vector2(MinX, -4.576f)
        });
    }

    // During a match, drop placeable ship objects whose parent or unlockable
    // entry is missing before the ship unlockables are synced. The filter is
    // inserted right after the FindObjectsOfType/FindObjectsByType call.
    internal static class ShipUnlockableSync
    {
        /// <summary>
        /// When no match is active or the input is missing, the array comes back untouched.
        /// Otherwise only objects that are non-null, have a parent and whose unlockableID indexes a
        /// non-null entry are kept. For example, 10 objects with 2 out-of-range IDs log 2 excluded
        /// and return 8.
        /// </summary>
        internal static PlaceableShipObject[] Filter(PlaceableShipObject[] objects, StartOfRound round)
        {
            var unlockables = round?.unlockablesList?.unlockables;
            if (!GameDirector.Active || objects == null || unlockables == null) return objects;
            var valid = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(objects, o =>
                o != null && o.parentObject != null && o.unlockableID >= 0 && o.unlockableID < unlockables.Count &&
                unlockables[o.unlockableID] != null));
            if (valid.Length != objects.Length)
                Plugin.Log.LogWarning($"LCF ship sync: excluded {objects.Length - valid.Length} invalid map/furniture object(s); syncing {valid.Length} valid object(s).");
            return valid;
        }
    }

    [HarmonyPatch]
    internal static class ShipUnlockableSyncPatch
    {
        /// <summary>
        /// Yields only the RPC methods that exist on StartOfRound, so a missing name is skipped.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "SyncShipUnlockablesServerRpc", "SyncShipUnlockablesClientRpc" })
            {
                var method = AccessTools.Method(typeof(StartOfRound), name);
                if (method != null) yield return method;
            }
        }

        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var filter = AccessTools.Method(typeof(ShipUnlockableSync), nameof(ShipUnlockableSync.Filter));
            foreach (var instruction in instructions)
            {
                yield return instruction;
                // Every original instruction is kept. After each static call that fetches
                // PlaceableShipObject[] from UnityEngine.Object, extra instructions are inserted.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Call &&
                    instruction.operand is System.Reflection.MethodInfo call &&
                    call.DeclaringType == typeof(UnityEngine.Object) &&
                    (call.Name == "FindObjectsOfType" || call.Name == "FindObjectsByType") &&
                    call.ReturnType == typeof(PlaceableShipObject[]))
                {
                    // Ldarg_0 pushes the patched StartOfRound instance, so the stack holds (array,
                    // round) in Filter's parameter order. Filter's result then replaces the array
                    // for the rest of the method.
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, filter);
                }
            }
        }
    }

    // While a spectator client or a player without teammates is in play, keep
    // the voice module muted; the previous mute state is restored on Reset.
    public static class SoloMicrophone
    {
        static object _voice;
        static bool _wasMuted;
        /// <summary>
        /// Outside team mode, any active, undecided, non-spectating player in the Playing phase
        /// counts as solo. In team mode, any non-empty member id other than the local SteamId means
        /// a teammate exists.
        /// </summary>
        static bool SoloPlaying(MatchSession m)
        {
            if (!GameDirector.Active || m == null || m.Phase != MatchPhase.Playing ||
                m.IsSpectator || m.IsLayout || m.Eliminated || m.Decided)
                return false;
            if (m.TeamMode && m.MyTeam?.Members != null)
                foreach (string id in m.MyTeam.Members)
                    if (!string.IsNullOrEmpty(id) && id != m.Me?.SteamId)
                        return false;
            return true;
        }
        /// <summary>
        /// If the wanted module changes or disappears, Reset first restores the old mute state. On
        /// first capture IsMuted is saved, and if it is not a bool nothing is captured or changed.
        /// After capture, mute is forced on every frame.
        /// </summary>
        public static void Tick()
        {
            var voice = GameDirector.SpectatorClient || SoloPlaying(GameDirector.M)
                ? Compat.Get(StartOfRound.Instance, "voiceChatModule") : null;
            if (_voice != null && _voice != voice) Reset();
            if (voice == null) return;
            if (_voice == null)
            {
                if (!(Compat.Get(voice, "IsMuted") is bool wasMuted)) return;
                _voice = voice; _wasMuted = wasMuted;
            }
            Compat.Set(_voice, "IsMuted", true);
        }
        public static void Reset()
        {
            // _voice is cleared before restoring so OwnsVoice is false and the setter prefix lets
            // the saved value through.
            var voice = _voice; bool wasMuted = _wasMuted; _voice = null; _wasMuted = false;
            if (voice != null) Compat.Set(voice, "IsMuted", wasMuted);
        }
        internal static bool OwnsVoice(object voice) => _voice != null && _voice == voice;
    }

    [HarmonyPatch(typeof(StartOfRound), "Update")]
    internal static class SoloMicrophoneUpdatePatch
    {
        static void Prefix() => SoloMicrophone.Tick();
    }

    [HarmonyPatch]
    internal static class SoloMicrophoneMutePatch
    {
        static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.PropertySetter(Compat.TypeOf("Dissonance.DissonanceComms"), "IsMuted");
        /// <summary>
        /// The patch is skipped when the DissonanceComms type or its IsMuted setter cannot be
        /// found.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;
        static void Prefix(object __instance, ref bool value)
        {
            if (SoloMicrophone.OwnsVoice(__instance)) value = true;
        }
    }

    // Short protection after a respawn in the current match, combined with the
    // protection granted during augment selection.
    public static class PlayerProtection
    {
        static MatchSession _respawnMatch;
        static string _respawnMatchId;
        static PlayerControllerB _respawnPlayer;
        static float _respawnUntil;
        /// <summary>
        /// Only the owning, living, controlled local player in an active, undecided, non-layout,
        /// non-spectator match qualifies.
        /// </summary>
        static bool CurrentPlayer(PlayerControllerB p) =>
            GameDirector.Active && GameDirector.M != null &&
            !GameDirector.M.IsSpectator && !GameDirector.M.Eliminated &&
            !GameDirector.M.Decided && !GameDirector.M.IsLayout &&
            !GameDirector.SpectatorClient &&
            p != null && p.IsOwner && p.isPlayerControlled && !p.isPlayerDead;

        public static void OnRespawn(PlayerControllerB p)
        {
            if (!CurrentPlayer(p) || GameDirector.M.Phase != MatchPhase.Playing) return;
            _respawnMatch = GameDirector.M; _respawnMatchId = GameDirector.M.MatchId;
            _respawnPlayer = p;
            // Realtime clock, so the 10-second window is not affected by time scale.
            _respawnUntil = Time.realtimeSinceStartup + 10f;
        }
        public static float Remaining(PlayerControllerB p)
        {
            if (!CurrentPlayer(p) ||
                (GameDirector.M.Phase != MatchPhase.Playing && GameDirector.M.Phase != MatchPhase.Loading))
                return 0f;
            // Respawn time counts only in Playing and only for the stored match object, MatchId
            // and player, so a reused session with a new MatchId starts fresh. Example: respawned
            // at 100 s, now 104 s, with 3 s of selection protection, the result is max(6, 3) = 6.
            float respawn = GameDirector.M.Phase == MatchPhase.Playing && _respawnMatch == GameDirector.M &&
                            _respawnMatchId == GameDirector.M.MatchId && _respawnPlayer == p
                ? Mathf.Max(0f, _respawnUntil - Time.realtimeSinceStartup) : 0f;
            return Mathf.Max(respawn, AugmentRules.SelectionProtectionRemaining(p));
        }
        public static bool IsProtected(PlayerControllerB p) => Remaining(p) > 0f;
        public static void Reset()
        {
            _respawnMatch = null; _respawnMatchId = null;
            _respawnPlayer = null; _respawnUntil = 0f;
        }
    }

    // Owner-local idle detection: only keyboard, mouse or gamepad input on the
    // client that owns the current player controller resets the timer.
    public static class PlayerActivity
    {
        static MatchSession _match;
        static string _matchId;
        static float _lastInputAt;
        static bool _warningPending, _expiredPending, _expired;

        public static float TimeRemaining { get; private set; } = 120f;
        public static bool Warning { get; private set; }

        public static void Tick(bool selectionVisible)
        {
            var m = GameDirector.M;
            var player = GameNetworkManager.Instance?.localPlayerController;
            var round = StartOfRound.Instance;
            bool gameplay = GameDirector.Active && m != null && m.Phase == MatchPhase.Playing &&
                            Core.I?.Director?.Landed == true && round != null && !round.inShipPhase &&
                            !round.shipIsLeaving && !m.IsSpectator && !m.IsLayout &&
                            !m.Eliminated && !m.Decided && !GameDirector.SpectatorClient;
            // Any non-gameplay state, including a visible selection screen, resets to the full 120
            // s. Because Reset clears _match, gameplay resuming starts a fresh window.
            if (!gameplay || selectionVisible || player == null || !player.IsOwner ||
                !player.isPlayerControlled || player.isPlayerDead)
            { Reset(); return; }

            float now = Time.realtimeSinceStartup;
            if (_match != m || _matchId != m.MatchId)
            {
                Reset();
                _match = m; _matchId = m.MatchId; _lastInputAt = now;
            }
            // Once expired, nothing updates until Reset.
            if (_expired) return;
            if (HasInput()) { _lastInputAt = now; Warning = _warningPending = false; }
            // Example: last input 75 s ago gives TimeRemaining 45 and raises Warning. At 120 s the
            // expiry flags are set.
            float idle = Mathf.Max(0f, now - _lastInputAt);
            TimeRemaining = Mathf.Max(0f, 120f - idle);
            if (idle >= 60f && !Warning) { Warning = true; _warningPending = true; }
            if (idle >= 120f) _expired = _expiredPending = true;
        }

        /// <summary>
        /// Held buttons count as well as new presses, so holding any key keeps the player active.
        /// </summary>
        static bool Pressed(ButtonControl button) =>
            button != null && (button.isPressed || button.wasPressedThisFrame);
        static bool HasInput()
        {
            var keyboard = Keyboard.current;
            if (Pressed(keyboard?.anyKey)) return true;
            var mouse = Mouse.current;
            // Mouse movement or scroll counts above magnitude 0.1, and sticks and d-pad above
            // 0.15, each compared squared.
            if (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > .01f ||
                 mouse.scroll.ReadValue().sqrMagnitude > .01f ||
                 Pressed(mouse.leftButton) || Pressed(mouse.rightButton) ||
                 Pressed(mouse.middleButton) || Pressed(mouse.forwardButton) || Pressed(mouse.backButton)))
                return true;
            var pad = Gamepad.current;
            if (pad != null && (pad.leftStick.ReadValue().sqrMagnitude > .15f*.15f ||
                 pad.rightStick.ReadValue().sqrMagnitude > .15f*.15f ||
                 pad.dpad.ReadValue().sqrMagnitude > .15f*.15f || Pressed(pad.buttonSouth) ||
                 Pressed(pad.buttonNorth) || Pressed(pad.buttonEast) || Pressed(pad.buttonWest) ||
                 Pressed(pad.leftShoulder) || Pressed(pad.rightShoulder) ||
                 Pressed(pad.leftTrigger) || Pressed(pad.rightTrigger) ||
                 Pressed(pad.leftStickButton) || Pressed(pad.rightStickButton) ||
                 Pressed(pad.startButton) || Pressed(pad.selectButton)))
                return true;
            return false;
        }
        /// <summary>
        /// One-shot flags: each returns true once per raised event and clears it, while Warning and
        /// TimeRemaining remain readable.
        /// </summary>
        public static bool ConsumeWarning() { bool v = _warningPending; _warningPending = false; return v; }
        public static bool ConsumeExpired() { bool v = _expiredPending; _expiredPending = false; return v; }
        public static void Reset()
        {
            _match = null; _matchId = null; _lastInputAt = 0f;
            _expired = _expiredPending = _warningPending = false;
            Warning = false; TimeRemaining = 120f;
        }
    }
}
