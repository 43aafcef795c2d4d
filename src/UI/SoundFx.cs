/*
 * Plays interface sounds borrowed from the game's own managers. Each public cue picks the first
 * available clip from a chain of fallbacks through Any, sometimes with a changed pitch when it
 * falls back, and hands it to Play, which creates its audio sources on first use and scales every
 * sound by Volume. CacheHud keeps the HUD's scan and scrap-count clips so those cues still play
 * once the HUD is gone, and ScrapStart, ScrapAdd and ScrapDone together pace the counting ticks.
 */
using System;
using LCF.Game;
using UnityEngine;

namespace LCF.UI
{
    /// <summary>
    /// The game's own interface sounds, played through unspatialised sources
    /// that are kept across scene loads and hidden from the hierarchy.
    /// </summary>
    public static class SoundFx
    {
        /// <summary>
        /// Master scale multiplied into each clip's own volume; 0.8 with Hover's 0.6 plays at 0.48.
        /// </summary>
        public static float Volume = .8f;

        private static AudioSource _src;
        /// <summary>
        /// A second source for non-default pitch: one-shot sounds follow their source's pitch, so
        /// changing it on the shared source would also bend sounds still playing there.
        /// </summary>
        private static AudioSource _pitched;

        private static AudioSource MakeSource(string name)
        {
            var go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.ignoreListenerPause = true;
            s.bypassReverbZones = true;
            return s;
        }

        private static void Play(AudioClip clip, float volume = 1f, float pitch = 1f)
        {
            if (clip == null)
                return;

            try
            {
                if (Mathf.Approximately(pitch, 1f))
                {
                    // Unity's null check also catches a source that was destroyed, which is then
                    // recreated.
                    if (_src == null)
                        _src = MakeSource("LCF.Audio");
                    _src.PlayOneShot(clip, volume * Volume);
                }
                else
                {
                    if (_pitched == null)
                        _pitched = MakeSource("LCF.AudioPitched");
                    _pitched.pitch = pitch;
                    _pitched.PlayOneShot(clip, volume * Volume);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("sound failed: " + ex.Message);
            }
        }

        // ---- the game's own sounds ------------------------------------------

        private static GameNetworkManager Gnm => GameNetworkManager.Instance;
        private static HUDManager Hud => HUDManager.Instance;
        private static MenuManager _menu;

        private static MenuManager Menu
        {
            get
            {
                // Searched for again whenever the cached menu is missing or destroyed.
                if (_menu == null)
                    _menu = UnityEngine.Object.FindObjectOfType<MenuManager>();
                return _menu;
            }
        }

        private static AudioClip Select => Gnm?.buttonSelectSFX;
        private static AudioClip Press => Gnm?.buttonPressSFX;
        private static AudioClip CancelClip => Gnm?.buttonCancelSFX;
        private static AudioClip TuneClip => Gnm?.buttonTuneSFX;

        /// <summary>
        /// Returns the first clip that is not null, or null when all are, in which case Play does
        /// nothing.
        /// </summary>
        private static AudioClip Any(params AudioClip[] clips)
        {
            foreach (AudioClip c in clips)
                if (c != null)
                    return c;
            return null;
        }

        public static void Hover() => Play(Select, .6f);
        public static void Click() => Play(Press);
        public static void Cancel() => Play(CancelClip);

        public static void Tune() => Play(TuneClip);

        public static void Tick(float pitch = 1f) => Play(Select, .45f, pitch);

        public static void Lock() => Play(Any(TuneClip, Press));

        // The radar booster's switch-on sound, looked up once in the item list.
        private static AudioClip _augmentPicked;
        public static void AugmentPicked()
        {
            // When no radar booster clip is found, the search runs again on the next call.
            if (_augmentPicked == null)
            {
                var all = StartOfRound.Instance?.allItemsList?.itemsList;
                if (all != null)
                    foreach (Item it in all)
                    {
                        if (!(it == null) && !(it.spawnPrefab == null))
                        {
                            var boost = it.spawnPrefab.GetComponent<RadarBoosterItem>();
                            if (!(boost == null) && !(boost.turnOnSFX == null))
                            {
                                _augmentPicked = boost.turnOnSFX;
                                break;
                            }
                        }
                    }
            }

            Play(_augmentPicked);
        }

        /// <summary>
        /// Without a HUD the fallback press sound plays lowered to pitch 0.6.
        /// </summary>
        public static void Slam() => Play(Any(Hud?.displayCollectedScrapSFX, Press),
            pitch: Hud != null ? 1f : .6f);

        /// <summary>
        /// Read by field name through Compat.Get; anything that is not an AudioClip gives null.
        /// </summary>
        private static AudioClip RankSfx => Compat.Get(Menu, "submitRankSFX") as AudioClip;

        public static void Reveal() => Play(Any(Hud?.globalNotificationSFX, RankSfx, TuneClip), .8f);

        /// <summary>A match opening: the game's global notification chime.</summary>
        public static void MatchFound() => Play(Any(
            Hud?.globalNotificationSFX, Menu?.openMenuSound, RankSfx, TuneClip));

        /// <summary>
        /// The match alert: the HUD's first warning sound, else the ship's alarm horn.
        /// </summary>
        public static void EventAlarm()
        {
            AudioClip[] warning = Hud?.warningSFX;
            if (warning != null && warning.Length > 0)
            {
                Play(warning[0]);
                return;
            }

            // Pitch drops to 0.75 only when there is no HUD at all.
            Play(Any(Hud?.shipAlarmHornSFX, RankSfx, TuneClip), .9f,
                pitch: Hud == null ? .75f : 1f);
        }

        public static void Countdown() => Play(Select, .5f, 1.5f);

        // The HUD's clips are cached while the HUD is live.
        private static long _shown = long.MinValue;

        public static void CacheHud()
        {
            HUDManager h = Hud;
            if (h == null)
                return;

            // Only non-null clips overwrite the cache, so a clip kept from an earlier HUD survives
            // a HUD that lacks it.
            if (h.scanSFX != null)
                _scan = h.scanSFX;
            if (h.addToScrapTotalSFX != null)
                _scrapAdd = h.addToScrapTotalSFX;
            if (h.finishAddingToTotalSFX != null)
                _scrapDone = h.finishAddingToTotalSFX;
        }

        private static AudioClip _scan, _scrapAdd, _scrapDone;
        /// <summary>
        /// Pitch 1.3 applies only when there is no cached scan clip and no HUD, so Select is what
        /// plays.
        /// </summary>
        public static void Scan() => Play(Any(_scan, Hud?.scanSFX, Select),
            pitch: _scan == null && Hud == null ? 1.3f : 1f);

        // The same cue the game gives its scrap total counter.
        private static float _nextAddAt;

        /// <summary>
        /// Resets the last played value, so a first ScrapAdd with the same value as from stays
        /// silent.
        /// </summary>
        public static void ScrapStart(long from = 0)
        {
            _shown = from;
        }

        // One tick a step, never more than one per 35 ms.
        public static void ScrapAdd(long shown)
        {
            // A repeated value or a call inside the 35 ms window is dropped and not recorded; at 0
            // s value 5 plays, at 0.01 s value 6 is skipped, at 0.04 s value 7 plays.
            if (shown == _shown || Time.unscaledTime < _nextAddAt)
                return;

            _shown = shown;
            _nextAddAt = Time.unscaledTime + .035f;
            AudioClip clip = Any(_scrapAdd, Hud?.addToScrapTotalSFX);
            // Without a scrap-add clip the fallback is a Select tick at pitch 1.2.
            if (clip != null)
                Play(clip);
            else
                Tick(1.2f);
        }

        public static void ScrapDone(long total = 1)
        {
            // A total of zero or less ends the count silently.
            if (total <= 0)
                return;

            Play(Any(_scrapDone, Hud?.finishAddingToTotalSFX, TuneClip));
        }

        public static void Victory() => Play(Any(
            Hud?.reachedQuotaSFX, Hud?.levelIncreaseSFX, RankSfx, TuneClip));

        /// <summary>
        /// Without a HUD the cancel clip plays at pitch 0.7.
        /// </summary>
        public static void Defeat() => Play(Any(Hud?.levelDecreaseSFX, CancelClip),
            pitch: Hud == null ? .7f : 1f);

        public static void RankUp() => Play(Any(Hud?.levelIncreaseSFX, RankSfx, TuneClip));
    }
}
