/*
 * Makes the local player's controller (the dummy) take on a watched target's environment: the
 * inside-factory, ship-room and elevator flags, audio trigger and reverb preset. It then sets
 * TimeOfDay lighting and weather to match. Tick is meant to be called repeatedly. The first Tick
 * for a new dummy saves that dummy's own values, and ResetClient puts them back when a
 * precondition fails or the dummy changes. The static fields hold that snapshot plus the last
 * applied target, TimeOfDay and inside state, so lighting and voice effects are refreshed only on
 * change.
 */
using System;
using UnityEngine;
using GameNetcodeStuff;
namespace LCF.Game
{
    internal static class SpectatorEnvironment
    {
        private static PlayerControllerB _dummy;
        private static PlayerControllerB _target;
        /// <summary>
        /// The dummy's own values captured on its first Tick; ResetClient writes them back.
        /// </summary>
        private static bool _inside, _ship, _elevator;
        private static object _audio, _reverb;
        private static TimeOfDay _time;
        /// <summary>
        /// The inside state last pushed to lighting. ResetClient does not clear it, but clearing
        /// _time there forces the next refresh anyway.
        /// </summary>
        private static bool _lastInside;
        /// <summary>
        /// Restores the snapshot only if a dummy was captured, then clears every reference so the
        /// next valid Tick captures again.
        /// </summary>
        internal static void ResetClient()
        {
            if (_dummy != null)
            {
                _dummy.isInsideFactory = _inside;
                _dummy.isInHangarShipRoom = _ship;
                _dummy.isInElevator = _elevator;
                Compat.Set(_dummy, "currentAudioTrigger", _audio);
                Compat.Set(_dummy, "reverbPreset", _reverb);
            }
            _dummy = null;
            _target = null;
            _time = null;
            _reverb = null;
            _audio = null;
        }
        internal static void Tick(PlayerControllerB dummy, PlayerControllerB target)
        {
            // Mirroring only runs while the dummy is the local player and the target is a
            // different, non-null player; in every other case the dummy is restored.
            if (dummy == null || target == null || target == dummy || GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != dummy)
            {
                ResetClient();
                return;
            }
            // Reset first so a previous dummy gets its flags back before the new dummy's values
            // are captured.
            if (_dummy != dummy)
            {
                ResetClient();
                _dummy = dummy;
                _inside = dummy.isInsideFactory; _ship = dummy.isInHangarShipRoom; _elevator = dummy.isInElevator;
                _audio = Compat.Get(dummy, "currentAudioTrigger");
                _reverb = Compat.Get(dummy, "reverbPreset");
            }
            // Must be computed before the copy below, because afterwards the dummy's flags always
            // equal the target's.
            var targetChanged = _target != target || dummy.isInsideFactory != target.isInsideFactory || dummy.isInHangarShipRoom != target.isInHangarShipRoom || dummy.isInElevator != target.isInElevator;
            dummy.isInsideFactory = target.isInsideFactory;
            dummy.isInHangarShipRoom = target.isInHangarShipRoom;
            dummy.isInElevator = target.isInElevator;
            Compat.Set(dummy, "currentAudioTrigger", Compat.Get(target, "currentAudioTrigger"));
            Compat.Set(dummy, "reverbPreset", Compat.Get(target, "reverbPreset"));
            var time = TimeOfDay.Instance;
            if (time == null) { return; }
            // The ship room counts as inside for lighting and weather.
            bool inside = target.isInsideFactory || target.isInHangarShipRoom;
            // Lighting and voice effects are refreshed only when the TimeOfDay instance, the
            // target, its location flags or the inside state differ from the last Tick.
            if (_time != time || targetChanged || _lastInside != inside)
            {
                Compat.Set(time, "insideLighting", inside);
                Compat.Call(time, "SetInsideLightingDimness", true, inside);
                Compat.Call(StartOfRound.Instance, "UpdatePlayerVoiceEffects");
            }
            _target = target; _time = time; _lastInside = inside;
            object trigger = Compat.Get(target, "currentAudioTrigger");
            // A trigger that sets an inside atmosphere disagreeing with the target's inside state
            // is ignored for weather.
            if (trigger != null && Compat.Get(trigger, "setInsideAtmosphere", false) && Compat.Get(trigger, "insideLighting", false) != inside)
                trigger = null;
            // Indoors, or under a trigger that disables all weather, every weather effect is
            // turned off and nothing is re-enabled.
            if (inside || Compat.Get(trigger, "disableAllWeather", false))
            {
                Compat.Call(time, "DisableAllWeather", true);
                return;
            }
            var effects = Compat.Get(time, "effects") as System.Array;
            object current = Compat.Get(time, "currentLevelWeather");
            int currentIndex;
            // The level weather is converted to an index; for example, a value of 2 enables
            // effects[2]. A null value or a failed conversion gives -1, which enables nothing.
            try { currentIndex = current == null ? -1 : Convert.ToInt32(current); } catch { currentIndex = -1; }
            if (effects != null && currentIndex >= 0 && currentIndex < effects.Length)
                Compat.Set(effects.GetValue(currentIndex), "effectEnabled", true);
            // The trigger's own weather effect is applied after the level weather, so where both
            // use the same index, the trigger's effectEnabled value wins.
            int weather = Compat.Get(trigger, "weatherEffect", -1);
            if (effects != null && weather >= 0 && weather < effects.Length)
                Compat.Set(effects.GetValue(weather), "effectEnabled", Compat.Get(trigger, "effectEnabled", false));
        }
    }
}
