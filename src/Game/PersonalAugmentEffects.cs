/*
 * Applies the viewing player's presentation augments on this client. Tick runs every frame:
 * fog_vision turns off HDRP screen-space and volumetric fog on the player's camera, saving the
 * camera's original frame settings so RestoreFog can put them back when the augment ends or the
 * camera changes. night_vision parents a spot light to the camera and lights it only while that
 * camera renders. Restore undoes both and the treasure sense. Two Harmony patches act for the
 * local player: battery_saver keeps 60% of a normal battery drain, and key_master unlocks a locked
 * door in view when a grab begins.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace LCF.Game;

/// <summary>Presentation hooks for locally owned cosmetic augments.</summary>
internal static class PersonalAugmentEffects
{
    /// <summary>Per-frame work for the viewing player.</summary>
    internal static void Tick(PlayerControllerB player)
    {
        Camera camera = player.gameplayCamera;
        TickFog(camera);
        TickNight(player, camera);
        AugmentTreasureSense.Tick(player);
    }

    /// <summary>
    /// The camera currently altered; while it is non-null, the saved fields below hold its original
    /// settings.
    /// </summary>
    static HDAdditionalCameraData _fogCamera;
    static FrameSettingsOverrideMask _fogMask;
    static bool _customRendering, _fog, _volumetrics, _fogOverride, _volumetricsOverride;
    /// <summary>HDRP's fog and volumetric fog frame settings.</summary>
    const FrameSettingsField ScreenSpaceFog = FrameSettingsField.AtmosphericScattering;
    const FrameSettingsField VolumetricFog = FrameSettingsField.Volumetrics;

    static void TickFog(Camera camera)
    {
        var data = camera == null ? null : camera.GetComponent<HDAdditionalCameraData>();
        // A camera change restores the old camera first, so at most one camera is altered at a
        // time.
        if (!AugmentRules.Has("fog_vision") || data != _fogCamera) RestoreFog();
        if (!AugmentRules.Has("fog_vision") || data == null) return;

        // Originals are captured once per camera; later frames only reapply the overrides.
        if (_fogCamera == null)
        {
            _fogCamera = data;
            _customRendering = data.customRenderingSettings;
            _fogMask = data.renderingPathCustomFrameSettingsOverrideMask;
            _fog = data.renderingPathCustomFrameSettings.IsEnabled(ScreenSpaceFog);
            _volumetrics = data.renderingPathCustomFrameSettings.IsEnabled(VolumetricFog);
            _fogOverride = data.renderingPathCustomFrameSettingsOverrideMask.mask[(int)ScreenSpaceFog];
            _volumetricsOverride = data.renderingPathCustomFrameSettingsOverrideMask.mask[(int)VolumetricFog];
            // A camera without custom settings gets an empty override mask, so only the two fog
            // fields end up overridden.
            if (!_customRendering) data.renderingPathCustomFrameSettingsOverrideMask = default;
        }
        data.customRenderingSettings = true;
        data.renderingPathCustomFrameSettingsOverrideMask.mask[(int)ScreenSpaceFog] = true;
        data.renderingPathCustomFrameSettingsOverrideMask.mask[(int)VolumetricFog] = true;
        data.renderingPathCustomFrameSettings.SetEnabled(ScreenSpaceFog, false);
        data.renderingPathCustomFrameSettings.SetEnabled(VolumetricFog, false);
    }

    /// <summary>Restore the camera that was changed.</summary>
    static void RestoreFog()
    {
        if (_fogCamera != null)
        {
            _fogCamera.customRenderingSettings = _customRendering;
            _fogCamera.renderingPathCustomFrameSettings.SetEnabled(ScreenSpaceFog, _fog);
            _fogCamera.renderingPathCustomFrameSettings.SetEnabled(VolumetricFog, _volumetrics);
            _fogCamera.renderingPathCustomFrameSettingsOverrideMask.mask[(int)ScreenSpaceFog] = _fogOverride;
            _fogCamera.renderingPathCustomFrameSettingsOverrideMask.mask[(int)VolumetricFog] = _volumetricsOverride;
            // The whole mask was replaced only when custom settings were off, so only then is the
            // saved mask put back.
            if (!_customRendering)
                _fogCamera.renderingPathCustomFrameSettingsOverrideMask = _fogMask;
        }
        _fogCamera = null;
    }

    static Camera _nightCamera;
    static PlayerControllerB _nightPlayer;
    static Light _nightLight;
    static void TickNight(PlayerControllerB player, Camera camera)
    {
        if (!AugmentRules.Has("night_vision") || camera != _nightCamera) RestoreNight();
        // While a light exists, nothing is rebuilt; a camera change has already destroyed the old
        // one above.
        if (!AugmentRules.Has("night_vision") || camera == null || _nightLight != null) return;
        _nightCamera = camera;
        _nightPlayer = player;
        var beam = new GameObject("LCF Night Vision");
        beam.transform.SetParent(camera.transform, false);
        beam.transform.localPosition = Vector3.zero;
        _nightLight = beam.AddComponent<Light>();
        // The light starts disabled, and only BeginCamera switches it on.
        _nightLight.enabled = false;
        _nightLight.type = LightType.Spot;
        _nightLight.range = 35f;
        _nightLight.color = new Color(0.82f, 1f, 0.88f);
        _nightLight.shadows = LightShadows.None;
        var lightData = beam.AddComponent<HDAdditionalLightData>();
        lightData.SetIntensity(12000f, LightUnit.Lumen);
        // no volumetric glow from the beam
        lightData.volumetricDimmer = 0f;
        _nightLight.enabled = false;
        // The light is only on while the player's own camera renders.
        RenderPipelineManager.beginCameraRendering += BeginCamera;
        RenderPipelineManager.endCameraRendering += EndCamera;
    }

    /// <summary>
    /// Lights the beam only for the stored camera, and only while the augment still applies to that
    /// player, so other cameras never render it.
    /// </summary>
    private static void BeginCamera(ScriptableRenderContext context, Camera camera)
    {
        if (_nightLight != null)
            _nightLight.enabled = camera == _nightCamera && AugmentRules.Personal(_nightPlayer) && AugmentRules.Has("night_vision");
    }
    /// <summary>
    /// Switching the light off after every camera keeps it from staying lit into the next camera's
    /// render.
    /// </summary>
    private static void EndCamera(ScriptableRenderContext context, Camera camera)
    { if (_nightLight != null) _nightLight.enabled = false; }

    private static void RestoreNight()
    {
        // Unsubscribing first stops the callbacks from reaching a destroyed light; removing a
        // handler that was never added does nothing.
        RenderPipelineManager.beginCameraRendering -= BeginCamera;
        RenderPipelineManager.endCameraRendering -= EndCamera;
        if (_nightLight != null) { _nightLight.enabled = false; Object.Destroy(_nightLight.gameObject); }
        _nightLight = null;
        _nightCamera = null;
        _nightPlayer = null;
    }

    /// <summary>Undo every local presentation change.</summary>
    internal static void Restore()
    {
        RestoreFog();
        RestoreNight();
        AugmentTreasureSense.Restore();
    }

    /// <summary>
    /// Qualifies only the local player's own held, unpocketed, in-use battery item that is not a
    /// trigger item and whose battery is not empty.
    /// </summary>
    static bool SavingBattery(GrabbableObject item)
    { var me = GameNetworkManager.Instance?.localPlayerController; return AugmentRules.Personal(me) && AugmentRules.Has("battery_saver") && item != null && item.IsOwner && item.isHeld && !item.isPocketed && item.isBeingUsed && item.playerHeldBy == me && me.currentlyHeldObjectServer == item && item.itemProperties != null && item.itemProperties.requiresBattery && !item.itemProperties.itemIsTrigger && item.insertedBattery != null && !item.insertedBattery.empty; }

    /// <summary>Compensates only this owner's already-applied battery drain after Update returns.</summary>
    internal struct BatteryFrame { internal Battery Battery; internal float Charge, NormalDrain; }

    [HarmonyPatch]
    private static class BatteryPatch
    {
        /// <summary>Patches GrabbableObject.Update.</summary>
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(GrabbableObject), "Update");

        /// <summary>
        /// Rejects zero usage or zero frame time before dividing. Example: deltaTime 0.02 and
        /// batteryUsage 10 give a normal drain of 0.002.
        /// </summary>
        private static void Prefix(GrabbableObject __instance, out BatteryFrame __state)
        {
            __state = default;
            if (!SavingBattery(__instance) || __instance.insertedBattery.charge <= 0f || __instance.itemProperties.batteryUsage <= 0f || Time.deltaTime <= 0f) return;
            // The drain one Update normally takes.
            float normal = Time.deltaTime / __instance.itemProperties.batteryUsage;
            if (float.IsNaN(normal) || float.IsInfinity(normal)) return;
            __state = new BatteryFrame {Battery = __instance.insertedBattery, Charge = __instance.insertedBattery.charge, NormalDrain = normal};
        }

        private static void Postfix(GrabbableObject __instance, BatteryFrame __state)
        {
            // Stops if the battery was swapped or the item stopped qualifying during Update.
            if (__state.Battery == null || !SavingBattery(__instance) || __state.Battery != __instance.insertedBattery) return;
            // The tolerance is 0.1% of the normal drain but at least 0.00001. For a normal drain
            // of 0.002, the actual drain must be within 0.00001 of it.
            float drained = __state.Charge - __state.Battery.charge;
            // Only a normal drain is reduced; any other change stays as it was.
            if (drained <= 0f || float.IsNaN(drained) || float.IsInfinity(drained) || Mathf.Abs(drained - __state.NormalDrain) > System.Math.Max(0.00001f, __state.NormalDrain * 0.001f)) return;
            // Keeps 60% of the drain, clamped at zero. Example: a charge of 0.5 drained to 0.498
            // is set to 0.5 − 0.0012 = 0.4988.
            __state.Battery.charge = Mathf.Max(0f, __state.Charge - drained * 0.6f);
        }
    }

    [HarmonyPatch]
    private static class KeyMasterPatch
    {
        /// <summary>BeginGrabObject is private, so it is looked up by name.</summary>
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");

        private static void Prefix(PlayerControllerB __instance)
        {
            // Only the local player's own controller, with a camera and the augment active for it,
            // goes on to look for a door.
            if (!AugmentRules.Personal(__instance) || !AugmentRules.Has("key_master") || __instance != GameNetworkManager.Instance?.localPlayerController || __instance.gameplayCamera == null) return;
            var camera = __instance.gameplayCamera.transform;
            // The ray reaches 3 units from the camera along its facing, against the given layer
            // mask.
            if (!Physics.Raycast(new Ray(camera.position, camera.forward), out var hit, 3f, 2816)) return;

            var door = hit.collider.GetComponent<DoorLock>();
            // Some modded doors point to their lock through TriggerPointToDoor.
            if (door == null && Compat.TypeOf("TriggerPointToDoor") is var helper && helper != null) door = Compat.Get(hit.collider.GetComponent(helper), "pointToDoor") as DoorLock;
            // Only a locked, spawned door on a listening network manager that is not already being
            // picked is passed to UnlockDoorSyncWithServer.
            if (door == null || !door.isLocked || door.isPickingLock || door.NetworkObject == null || !door.NetworkObject.IsSpawned || door.NetworkManager == null || !door.NetworkManager.IsListening) return;
            door.UnlockDoorSyncWithServer();
        }
    }
}
