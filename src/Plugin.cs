using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LCF.Game;
using LCF.UI;
using UnityEngine;

namespace LCF;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "mirilio.lcf";
    public const string Name = "LCF";
    public const string Version = "0.2.7";

    public const float RespawnDelay = 4f;
    public const int RespawnHealth = 20;

    internal static Plugin Instance;
    internal static ManualLogSource Log;
    internal static ConfigEntry<string> ServerUrl;
    internal static ConfigEntry<bool> DevMode;
    internal static ConfigEntry<bool> StreamerMode;
    internal static ConfigEntry<string> Language;

    //websocket-sharp.dll is embedded as a resource and loaded on demand.
    private static Assembly _wsAssembly;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        //websocket-sharp.dll is embedded. The resolver must exist before anything
        //touches the server layer, otherwise the type load fails with
        //FileNotFoundException.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;

        ServerUrl = Config.Bind("Server", "Url", "wss://lcf.example/ws",
            "WebSocket URL of the LCF backend (lcf-be).");

        //One-time migration: values still on the old default move to the
        //current one, anything the player chose is kept.
        if (ServerUrl.Value == "ws://old.example:2897/ws")
            ServerUrl.Value = "wss://lcf.example/ws";

        DevMode = Config.Bind("Dev", "Enabled", false,
            "Developer mode: adds 'SOLO TEST' to Create room (play alone vs a server bot, unrated, not recorded).");

        StreamerMode = Config.Bind("Privacy", "StreamerMode", false,
            "Hide room codes as ???? on screen. Clicking a room code still copies the real code.");

        Language = Config.Bind("Interface", "Language", "en",
            "LCF interface language: en, ko, ru, fr or ja. Change it at the lower right of the main menu.");

        // With no directory the path becomes relative, "assets/i18n".
        Localization.Initialize(
            Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "assets", "i18n"),
            Language.Value,
            selected => Language.Value = selected,
            message => Log.LogWarning(message));
        Language.SettingChanged += (_, _) => Localization.SetLanguage(Language.Value);

        Boot();
        Log.LogInfo($"LCF {Version} loaded. Server: {ServerUrl.Value}");
    }

    /// <summary>
    /// NoInlining keeps Boot's body out of Awake, so the patch classes and Core it touches are
    /// resolved only when Boot runs, after the resolver is attached.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Boot()
    {
        PatchAll(new Harmony(Guid));

        // Hidden, never saved and kept across scene loads, so one Core lives for the whole
        // session.
        var go = new GameObject("LCF.Core") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        go.AddComponent<Core>();
    }

    //Patches apply one by one, and one that no longer lands on this game build
    //is skipped instead of losing everything else. When a patch is skipped, the
    //symptom is a missing feature, not the whole mod.
    private static void PatchAll(Harmony harmony)
    {
        int applied = 0, skipped = 0;
        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            try
            {
                // Types without HarmonyPatch are passed over and counted neither way.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), inherit: true).Length == 0) continue;
                harmony.CreateClassProcessor(type).Patch();
                applied++;
            }
            catch (Exception e)
            {
                skipped++;
                // Harmony wraps the real failure, so the inner message is logged when there is
                // one.
                Log.LogWarning($"LCF: patch {type.Name} skipped on this game version: {(e.InnerException ?? e).Message}");
            }
        }
        Log.LogInfo($"LCF: {applied} patches applied, {skipped} skipped (Lethal Company v{Compat.GameVersion})");
    }

    private static Assembly ResolveEmbedded(object sender, ResolveEventArgs args)
    {
        // Returning null for other names leaves them to normal resolution.
        if (!args.Name.StartsWith("websocket-sharp", StringComparison.OrdinalIgnoreCase)) return null;
        // Each Assembly.Load of the bytes creates a separate assembly, so the first result is
        // cached and every later request gets the same one.
        if (_wsAssembly != null) return _wsAssembly;
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("LCF.websocket-sharp.dll");
        // Without the resource the load fails as it would without a resolver.
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        _wsAssembly = Assembly.Load(ms.ToArray());
        return _wsAssembly;
    }
}
