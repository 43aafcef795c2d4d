using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LCF.UI;

/// <summary>
/// The menu reuses the vanilla boombox tracks instead of carrying another sound bank: one track
/// for the menu title, one for character setup and one for the results. The track array may
/// belong to an inactive boombox, so it is gathered without instantiating anything.
///
/// The game's own menu music is stopped and its clip cleared whenever it is loaded, so our player
/// is the only source audible.
/// </summary>
public class MenuMusic : MonoBehaviour
{
    /// <summary>Applied after vanilla's MenuAudio volume, so the track is quieter than it.</summary>
    public const float VolumeScale = 0.5f;
    public const int MenuSong = 2;     // menu title
    public const int SetupSong = 3;    // character setup
    public const int ResultSong = 5;   // results
    public const float FadeIn = 3.5f, FadeOut = 2.5f;

    private static readonly List<AudioClip> Songs = new();
    private readonly List<Voice> _voices = new();

    private sealed class Voice
    {
        public AudioSource Src;
        public float Level;            // 0…1, our own fade so the outgoing track dies first
    }
    private MenuManager _mm;
    private bool _searchedMenu;

    private void Update()
    {
        SoundFx.CacheHud();
        if (Songs.Count == 0) Collect();

        var ui = Core.I?.Ui;
        bool atMenu = SceneManager.GetActiveScene().name == "MainMenu";
        bool result = ui != null && (ui.ResultOpen || (ui.PartyResult != null && ui.PartyResult.Root.gameObject.activeSelf));
        // Away from the menu, music plays only while results are shown. The menu lookups are reset
        // so the next visit searches again.
        if (!atMenu)
        {
            _mm = null;
            _searchedMenu = false;
            if (!result)
            {
                foreach (var v in _voices) if (v.Src.isPlaying) v.Src.Stop();
                return;
            }
        }
        if (atMenu)
        {
            if (_mm == null) _mm = FindObjectOfType<MenuManager>();
            if (_mm == null || _mm.isInitScene || _mm.MenuAudio == null || Songs.Count == 0) return;

            var source = _mm.MenuAudio;
            // Only the vanilla menu clip is cleared, so any other clip on this source is left
            // alone.
            if (source.clip != null && source.clip == _mm.menuMusic)
            {
                if (source.isPlaying) source.Stop();
                source.clip = null;
            }
        }
        else if (Songs.Count == 0) return;

        bool setup = ui != null && (ui.Setup.Root.gameObject.activeSelf || ui.VersusOpen);
        // Results take priority over setup, and setup over the menu title.
        AudioClip want = Song(result ? ResultSong : setup ? SetupSong : MenuSong);
        if (want == null) return;

        // A voice still playing the wanted clip is kept, so switching back in the middle of a fade
        // resumes from its current level.
        var voice = _voices.FirstOrDefault(v => v.Src.isPlaying && v.Src.clip == want);
        if (voice == null)
        {
            // Silent voices are reused, and a new one is made only when every voice is still
            // sounding.
            voice = _voices.FirstOrDefault(v => !v.Src.isPlaying) ?? Make();
            voice.Src.clip = want;
            voice.Level = 0f;
            voice.Src.volume = 0f;
            voice.Src.Play();
        }

        // Unscaled time keeps fades moving when timeScale is zero.
        float dt = Time.unscaledDeltaTime;
        // If MenuAudio volume is 0.8, gain is 0.4. Without a menu, for example on results in a
        // game scene, gain is 0.5.
        float gain = (_mm != null && _mm.MenuAudio != null ? _mm.MenuAudio.volume : 1f) * VolumeScale;
        foreach (var v in _voices)
        {
            if (!v.Src.isPlaying) continue;
            if (_mm != null && _mm.MenuAudio != null) v.Src.outputAudioMixerGroup = _mm.MenuAudio.outputAudioMixerGroup;
            // The level moves linearly. A full fade-in takes FadeIn seconds, and a full fade-out
            // takes FadeOut seconds.
            v.Level = v == voice ? Mathf.MoveTowards(v.Level, 1f, dt / FadeIn) : Mathf.MoveTowards(v.Level, 0f, dt / FadeOut);
            // An outgoing voice stops once it is silent, which frees it for reuse.
            if (v != voice && v.Level <= 0f) v.Src.Stop();
            else v.Src.volume = gain * v.Level * v.Level * (3f - 2f * v.Level);
        }
    }

    private Voice Make()
    {
        // These flags keep the voice alive across scene loads, so a track can keep playing from
        // the menu into the results.
        var go = new GameObject("LCF.MenuMusic" + _voices.Count) { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        var s = go.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.loop = true;
        s.spatialBlend = 0f;            // a menu, not a point in the world
        s.ignoreListenerPause = true;   // kept audible if the game ever pauses
        var v = new Voice { Src = s };
        _voices.Add(v);
        return v;
    }

    /// <summary>Track <paramref name="n"/>: a clip whose name ends in that number, else the
    /// n-th collected clip, else the first one.</summary>
    private static AudioClip Song(int n)
    {
        foreach (var c in Songs)
        {
            // Trailing digits decide the match, so a clip named "Song 3" is track 3.
            var m = Regex.Match(c.name ?? "", @"(\d+)\s*$");
            if (m.Success && int.Parse(m.Groups[1].Value) == n) return c;
        }
        // With four clips and no numbered names, track 2 is Songs[1] and track 5 falls back to the
        // first clip.
        return n >= 1 && n <= Songs.Count ? Songs[n - 1] : Songs.FirstOrDefault();
    }

    /// <summary>
    /// The tracks live on BoomboxItem.musicAudios. They are taken from the boombox prefab in the
    /// round's item list when a save is running; otherwise, once per menu visit, from the first
    /// loaded BoomboxItem that has any.
    /// </summary>
    private void Collect()
    {
        BoomboxItem box = null;
        var all = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
            ? StartOfRound.Instance.allItemsList.itemsList : null;
        if (all != null)
            foreach (var it in all)
            {
                if (it == null || it.spawnPrefab == null) continue;
                box = it.spawnPrefab.GetComponent<BoomboxItem>();
                if (box != null) break;
            }
        if (box == null && !_searchedMenu && SceneManager.GetActiveScene().name == "MainMenu")
        {
            // This flag is reset when the menu is left, so each visit searches once.
            _searchedMenu = true;    // searched once per menu visit
            box = Resources.FindObjectsOfTypeAll<BoomboxItem>()
                .FirstOrDefault(b => b != null && b.musicAudios != null && b.musicAudios.Length > 0);
        }
        if (box == null || box.musicAudios == null) return;
        foreach (var c in box.musicAudios)
            if (c != null && !Songs.Contains(c)) Songs.Add(c);
        if (Songs.Count > 0)
        {
            Plugin.Log.LogInfo("LCF menu music: " + Songs.Count + " boombox song(s): "
                + string.Join(", ", Songs.Select((c, i) => (i + 1) + "=" + c.name))
                + "; menu=" + Song(MenuSong)?.name + ", setup=" + Song(SetupSong)?.name
                + ", result=" + Song(ResultSong)?.name);
        }
    }
}
