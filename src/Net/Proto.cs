/*
 * Defines the protocol vocabulary and data shapes exchanged as JSON, mapped to snake_case keys
 * through Newtonsoft JsonProperty attributes. The static Proto class holds constants and the label
 * formatters, and the model classes call back into it for display text: Profile and RatingChange
 * for rating text, and RoomOptions, PartyOptions and GameSettings for event labels. Proto also
 * keeps one mutable piece of static state, the team palette. SetTeamPalette replaces it, and
 * TeamName and TeamColorHex read it. PartyState deserializes a palette in the same TeamDefinition
 * shape.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LCF.Net
{
    /// <summary>Shared protocol constants — keep in sync with server.py.</summary>
    public static class Proto
    {
        public const int Version = 10;
        public const string MoonVote = "vote"; // sentinel value for "the lobby votes"
        public const long TierBadge = -1;
        /// <summary>
        /// Returned in place of the real rank by Profile.DisplayRank and by RatingChange's display
        /// ranks whenever the rating is hidden.
        /// </summary>
        public const string UnknownRank = "unknown";
        public const int TeamMaxPlayers = 4;
        /// <summary>
        /// Shop keys that ToolLabel turns into labels; PartyOptions.Banned and GameSettings.Banned
        /// hold entries from this set.
        /// </summary>
        public static readonly string[] Tools = new string[]
        {
            "shovel", "cruiser", "jetpack", "flash", "keys",
            "beltbag", "stungrenade", "weedkiller", "tzp", "ladder", "boombox", "spray_paint",
        };
        /// <summary>
        /// Parallel to TeamHex by index: DefaultTeamPalette reads TeamHex[i] for every i below
        /// TeamNames.Length, so TeamHex must be at least as long or building the default palette
        /// throws.
        /// </summary>
        public static readonly string[] TeamNames = new string[]
        { "Red", "Orange", "Yellow", "Green", "Blue", "Indigo", "Violet" };
        public static readonly string[] TeamHex = new string[]
        { "#ff3b30", "#ff9500", "#ffd60a", "#34c759", "#0a84ff", "#5e5ce6", "#bf5af2" };
        /// <summary>
        /// Built from the defaults when the type initializes and replaced as a whole by
        /// SetTeamPalette; TeamName and TeamColorHex look teams up here.
        /// </summary>
        static List<TeamDefinition> _teamPalette = DefaultTeamPalette();
        /// <summary>
        /// A negative rating means unranked and yields "-" even when hidden is true; otherwise
        /// hidden yields "?", else e.g. 12.5 with "0.00" and " TR" gives "12.50 TR", formatted with
        /// the current culture's decimal separator.
        /// </summary>
        public static string TrText(double tr, bool hidden, string format, string suffix)
        {
            if (tr < 0) return "-";
            return hidden ? "?" : tr.ToString(format) + suffix;
        }
        public static string MoonLabel(string moon)
        {
            // The vote sentinel gets its own label, null becomes "?", and any other moon key is
            // upper-cased with invariant rules, so "march" gives "MARCH".
            return moon == MoonVote ? "MOON VOTE" : (moon ?? "?").ToUpperInvariant();
        }

        /// <summary>Shop keys → labels. Unknown keys pass through.</summary>
        public static string ToolLabel(string t)
        {
            // A null key reaches the default branch and yields "None".
            switch (t)
            {
                case "shovel": return "Shovel";
                case "cruiser": return "Cruiser";
                case "jetpack": return "Jetpack";
                case "flash": return "Flashlights";
                case "keys": return "Keys";
                case "beltbag": return "Belt bag";
                case "stungrenade": return "Stun grenade";
                case "weedkiller": return "Weed killer";
                case "tzp": return "TZP-Inhalant";
                case "ladder": return "Extension ladder";
                case "boombox": return "Boombox";
                case "spray_paint": return "Spray paint";
                default: return t ?? "None";
            }
        }

        /// <summary>Minimum game version an event kind needs; 0 = any.</summary>
        public static int EventMinVersion(string kind)
        {
            // Kinds not listed, including null, need no minimum.
            switch (kind)
            {
                case "booombers": return 50;
                case "sid": case "indoor_fog": return 60;
                case "infestation": case "meteor_shower": return 65;
                default: return 0;
            }
        }
        /// <summary>
        /// A version of zero or below counts as unknown and allows every event; with a known
        /// version, "sid" at 55 is refused (55 &lt; 60) and at 60 is allowed, and unlisted kinds
        /// are always allowed.
        /// </summary>
        public static bool EventAvailable(string kind, int gameVersion)
            => gameVersion <= 0 || gameVersion >= EventMinVersion(kind);

        /// <summary>
        /// Read-only view of the list that is current at the time of the call; a reference held
        /// across SetTeamPalette keeps pointing at the old list.
        /// </summary>
        public static IReadOnlyList<TeamDefinition> TeamPalette => _teamPalette;
        /// <summary>
        /// Builds a new list on each call, so each caller (such as PartyState's field initializer)
        /// owns its copy; team numbers equal the array index, 0 through 6.
        /// </summary>
        public static List<TeamDefinition> DefaultTeamPalette()
        {
            var list = new List<TeamDefinition>();
            for (int i = 0; i < TeamNames.Length; i++)
                list.Add(new TeamDefinition { Team = i, Name = TeamNames[i], Color = TeamHex[i] });
            return list;
        }
        /// <summary>
        /// A null palette falls back to the defaults, null entries and negative team numbers are
        /// dropped, and each kept entry is copied so later edits to the caller's objects do not
        /// reach the palette. Duplicate team numbers are kept, but lookups use Find, so the first
        /// one wins; an empty palette makes every lookup fall back to "" or the default colour.
        /// </summary>
        public static void SetTeamPalette(IEnumerable<TeamDefinition> palette)
        {
            _teamPalette = new List<TeamDefinition>();
            foreach (var t in palette ?? DefaultTeamPalette())
            {
                if (t == null || t.Team < 0) continue;
                _teamPalette.Add(new TeamDefinition { Team = t.Team, Name = t.Name, Color = t.Color });
            }
        }

        /// <summary>Death-cause name (the host's CauseOfDeath enum, sent as
        /// its string name) → player-facing label. Causes without a label
        /// map to null, which every caller reads as "ordinary death".</summary>
        public static string DeathLabel(string cause) => cause switch
        {
            "Bludgeoning" => "Bludgeoned",
            "Gravity" => "Fell to their death",
            "Blast" => "Blown up",
            "Strangulation" => "Strangled",
            "Suffocation" => "Suffocated",
            "Mauling" => "Mauled",
            "Gunshots" => "Shot",
            "Crushing" => "Crushed",
            "Drowning" => "Drowned",
            "Abandoned" => "Left behind",
            "Electrocution" => "Electrocuted",
            "Kicking" => "Kicked to death",
            "Burning" => "Burned",
            "Stabbing" => "Stabbed",
            "Fan" => "Shredded by a fan",
            "Inertia" => "Crashed",
            "Snipping" => "Snipped",
            "Scratching" => "Scratched",
            _ => null,
        };

        /// <summary>Chat-line suffix form of DeathLabel, e.g.
        /// "  -  MAULED". Empty for ordinary deaths.</summary>
        public static string DeathSuffix(string cause)
        {
            // Upper-cased with invariant rules, so the suffix does not vary with the current
            // culture.
            var label = DeathLabel(cause);
            return label != null ? "  -  " + label.ToUpperInvariant() : "";
        }

        /// <summary>Team number → name/color from the current palette
        /// (see SetTeamPalette); "" / the default orange when ungrouped
        /// or not in the palette.</summary>
        public static string TeamName(int? t)
        {
            // Null means ungrouped and skips the lookup.
            if (t == null) return "";
            // Linear search for the first entry with this team number; a missing team and an entry
            // with a null Name both end in "".
            var entry = _teamPalette.Find(x => x.Team == t.Value);
            return entry?.Name ?? "";
        }
        public static string TeamColorHex(int? t)
        {
            // Same fallback as TeamName, with the default colour in place of the empty string.
            if (t == null) return "#fdac0d";
            var entry = _teamPalette.Find(x => x.Team == t.Value);
            // A palette entry whose Color is null also falls back to the default colour.
            return entry?.Color ?? "#fdac0d";
        }
        /// <summary>
        /// Only weather shows any non-null detail, e.g. ("weather", "rainy") gives "WEATHER:
        /// RAINY". Infestation and gold rush recognise two details each and silently drop others,
        /// e.g. ("gold_rush", "gold_bar") gives "GOLD RUSH: GOLD BAR". Unknown kinds are
        /// upper-cased as given, and a null kind gives "".
        /// </summary>
        public static string EventLabel(string kind, string detail = null)
        {
            switch (kind)
            {
                case "weather":
                    return "WEATHER" + (detail != null ? ": " + detail.ToUpperInvariant() : "");
                case "indoor_fog": return "INDOOR FOG";
                case "infestation":
                    return "INFESTATION"
                        + (detail == "nutcracker" ? ": NUTCRACKER"
                        : detail == "hoarding_bug" ? ": HOARDING BUG" : "");
                case "hardcore": return "HARDCORE (20 HP)";
                case "allow_twohanded": return "ALLOW TWO-HANDED";
                case "no_weight": return "NO WEIGHT";
                case "sid": return "SINGLE ITEM DAY";
                case "meteor_shower": return "METEOR SHOWER";
                case "booombers": return "BOOOMBERS";
                case "outside_meta": return "OUTSIDE IS META";
                case "no_fire_exit": return "YOU CAN'T GO FIRE";
                case "darkness": return "DARKNESS";
                case "gold_rush":
                    return "GOLD RUSH"
                        + (detail == "cash_register" ? ": CASH REGISTER"
                        : detail == "gold_bar" ? ": GOLD BAR" : "");
                default: return (kind ?? "").ToUpperInvariant();
            }
        }
    }

    // ---- model objects ----

    /// <summary>A Steam account plus its current ranked rating (negative
    /// when unranked).</summary>
    public class Profile
    {
        [JsonProperty("steam_id")] public string SteamId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("tr")] public double Tr;
        [JsonProperty("glicko")] public double Glicko;
        [JsonProperty("rd")] public double Rd;
        [JsonProperty("rating_hidden")] public bool? RatingHidden;
        [JsonProperty("rank")] public string Rank;
        [JsonProperty("games")] public long Games;
        [JsonProperty("wins")] public long Wins;
        [JsonProperty("position")] public int? Position;
        [JsonProperty("daily")] public DailyStat Daily;
        /// <summary>
        /// Starts as two empty slots; if the key is present, the deserialized array replaces this
        /// one, and it may be shorter or null.
        /// </summary>
        [JsonProperty("worn")] public long?[] Worn = new long?[2];
        [JsonProperty("prefix")] public NamePrefix Prefix;
        /// <summary>
        /// Reads slot 0 only, and yields null for a null or empty array. Unlike DisplayRank, this
        /// and the other computed properties carry no JsonIgnore, so Newtonsoft writes them when a
        /// Profile is serialized; on read they are skipped because they have no setter.
        /// </summary>
        public long? WornBadge => Worn == null || Worn.Length == 0 ? null : Worn[0];
        /// <summary>
        /// Unranked (Tr below zero) is never hidden, so it still prints "-". For a ranked player an
        /// explicit RatingHidden wins; otherwise the rating is hidden once Rd reaches 150, e.g. Tr
        /// 20 with Rd 200 is hidden and Rd 149.9 is shown.
        /// </summary>
        public bool IsRatingHidden => Tr >= 0 && (RatingHidden ?? Rd >= 150);
        [JsonIgnore] public string DisplayRank => IsRatingHidden ? Proto.UnknownRank : Rank;
        /// <summary>
        /// With the defaults, Tr 12.5 prints "12.50 TR", a hidden rating prints "?", and an
        /// unranked one prints "-".
        /// </summary>
        public string FormatTr(string format = "0.00", string suffix = " TR")
            => Proto.TrText(Tr, IsRatingHidden, format, suffix);
        public string TrText => FormatTr();
    }

    /// <summary>Cosmetic name decoration: a tag and optional colors.</summary>
    public class NamePrefix
    {
        [JsonProperty("text")] public string Text;
        [JsonProperty("rank")] public string Rank;
        [JsonProperty("colors")]
        public List<string> Colors = new List<string>();
    }

    /// <summary>
    /// Room rule set with its own one-line summary; "roll" in Moon or Event means the value is
    /// rolled rather than fixed.
    /// </summary>
    public class RoomOptions
    {
        [JsonProperty("moon")] public string Moon = "roll";
        [JsonProperty("rerolls")] public int Rerolls = 2;
        [JsonProperty("bans")] public bool Bans = true;
        [JsonProperty("event")] public string Event = "roll";
        [JsonProperty("secret_vote")] public bool SecretVote = false;
        /// <summary>Variant for the named event (e.g. infestation type).</summary>
        [JsonProperty("event_detail")] public string EventDetail;
        [JsonProperty("mod_lock")] public bool ModLock = false;

        public string Summary
        {
            get
            {
                // With the defaults this gives "Roll x2"; any other moon key is shown raw, not
                // through MoonLabel.
                string moon = Moon == "roll" ? $"Roll x{Rerolls}" : Moon;
                string ev = Event == "roll" ? "Event roll"
                    : Event == "none" ? "No event" : Proto.EventLabel(Event, EventDetail);
                // The defaults produce "Roll x2 / Bans / Event roll", and " / MOD LOCK" is
                // appended only when ModLock is set.
                return $"{moon} / {(Bans ? "Bans" : "No bans")} / {ev}"
                    + (ModLock ? " / MOD LOCK" : "");
            }
        }
    }

    /// <summary>One open room as the server lists it (main/browse).</summary>
    public class RoomInfo
    {
        [JsonProperty("code")] public string Code;
        /// <summary>
        /// Stays "custom" when the key is absent; Options and Host stay null when their keys are
        /// absent.
        /// </summary>
        [JsonProperty("kind")] public string Kind = "custom";
        [JsonProperty("host")] public Profile Host;
        [JsonProperty("name")] public string Name;
        [JsonProperty("game_version")] public int GameVersion;
        [JsonProperty("players")] public int Players;
        [JsonProperty("max_players")] public int MaxPlayers;
        [JsonProperty("in_game")] public bool InGame;
        [JsonProperty("created_secs_ago")] public long CreatedSecsAgo;
        [JsonProperty("options")] public PartyOptions Options;
    }

    /// <summary>Host-controlled room rules.</summary>
    public class PartyOptions
    {
        /// <summary>
        /// Also the default for MaxPlayers below.
        /// </summary>
        public const int MaxPlayersLimit = 28;
        public const int DefaultLives = 3;
        [JsonProperty("name")] public string Name = "";
        [JsonProperty("public")] public bool Public = true;
        [JsonProperty("max_players")] public int MaxPlayers = MaxPlayersLimit;
        [JsonProperty("lives")] public int Lives = DefaultLives;
        [JsonProperty("moon")] public string Moon = "random";
        [JsonProperty("rerolls")] public int Rerolls = 2;
        [JsonProperty("ban_count")] public int BanCount = 2;
        [JsonProperty("secret_vote")] public bool SecretVote = true;
        [JsonProperty("essential_tool_protection")] public bool EssentialToolProtection = true;
        [JsonProperty("banned")] public List<string> Banned = new List<string>(); // Proto.Tools keys
        [JsonProperty("event")] public string Event = "roll"; // "none"  =  no event
        [JsonProperty("mod_lock")] public bool ModLock;
        [JsonProperty("teams")] public bool Teams = false;
        [JsonProperty("team_respawn")] public bool TeamRespawn = true;
        [JsonProperty("respawn_pool")] public int RespawnPool = 3;
        [JsonProperty("score_mode")] public string ScoreMode = "ship_cruiser";
        [JsonProperty("perfect")] public bool Perfect = true;
        [JsonProperty("death_penalty")] public int DeathPenalty = 10;      // percent
        // A death costs the dead player/team every item they hold/own.
        // Turn off to keep loadouts through a death.
        [JsonProperty("wipe")] public bool Wipe = true;
        [JsonProperty("win_condition")] public string WinCondition = "value"; // value|count|kills|speedrun
        [JsonProperty("spawn_mult")] public float SpawnMult = 1.0f;
        [JsonProperty("min_inside")] public int MinInside = -1; // -1 = auto
        [JsonProperty("invincible_enemies")] public bool InvincibleEnemies = true;
        [JsonProperty("target_pct")] public int TargetPct = 20;           // speedrun threshold
        [JsonProperty("start_alert")] public string StartAlert = "COLLECT AS MUCH SCRAP AS YOU CAN";
        [JsonProperty("start_alert_color")] public string StartAlertColor = "#fdac0d";
        [JsonProperty("event_detail")] public string EventDetail;
        [JsonProperty("event_count")] public int EventCount = 1;
        [JsonProperty("preset")] public string Preset = "default";
        /// <summary>Mode this game started in.</summary>
        [JsonProperty("mode")] public string Mode = ""; // "" until server sets it
        /// <summary>
        /// MemberwiseClone copies every field, including those declared after this method. Strings
        /// are immutable, so Banned is the only field that needs a fresh list to stop edits to the
        /// copy reaching the original; a null Banned becomes an empty list in the copy.
        /// </summary>
        public PartyOptions Clone()
        {
            var copy = (PartyOptions)MemberwiseClone();
            copy.Banned = new List<string>(Banned ?? new List<string>());
            return copy;
        }
        [JsonProperty("instant_takeoff")] public bool InstantTakeoff = false;
        [JsonProperty("instant_landing")] public bool InstantLanding = false;
        [JsonProperty("no_enemy_cap")] public bool NoEnemyCap = false;
        public string Summary
        {
            get
            {
                // The defaults produce "Random moon / 3 deaths / 2 bans / Event roll", since each
                // optional part below is empty at its default.
                string m = Moon == "random" ? "Random moon" : Moon;
                string ev = Event == "roll" ? "Event roll" : Event == "none" ? "No event" : Proto.EventLabel(Event, EventDetail);
                // For example, 0 gives "No bans", 1 gives "1 ban" and 3 gives "3 bans".
                string bans = BanCount == 0 ? "No bans" : BanCount + (BanCount == 1 ? " ban" : " bans");
                // In team mode the respawn count shown is Lives, e.g. "TEAMS (3 team respawns)",
                // and it is left out entirely when TeamRespawn is off.
                string lives = Teams ? "TEAMS" + (TeamRespawn ? $" ({Lives} team respawns)" : "")
                    : $"{Lives} deaths";
                // The count is shown only for rolled events above one, e.g. " x2"; a fixed event
                // never shows it.
                string evCount = Event == "roll" && EventCount > 1 ? $" x{EventCount}" : "";
                // "value" and any unrecognised condition add nothing; speedrun shows its
                // threshold, e.g. " / SPEEDRUN 20%".
                string cond = WinCondition == "count" ? " / SCRAP COUNT" : WinCondition == "kills"
                    ? " / KILLS" : WinCondition == "speedrun" ? $" / SPEEDRUN {TargetPct}%" : "";
                // Only multipliers above 1 are shown, e.g. 1.5 gives " / ENEMIES x1.5"; values at
                // or below 1 are omitted.
                string spawn = SpawnMult > 1f ? $" / ENEMIES x{SpawnMult}" : "";
                // 10 is the default, not worth the Summary line.
                string penalty = DeathPenalty != 10 ? $" / -{DeathPenalty}% per death" : "";
                return $"{m} / {lives} / {bans} / {ev}{evCount}{cond}{spawn}{penalty}"
                    + (ModLock ? " / MOD LOCK" : "");
            }
        }
    }

    /// <summary>Augment ids to pick from.</summary>
    public class AugmentOffer
    {
        [JsonProperty("match_id")] public string MatchId;
        [JsonProperty("round")] public int Round;
        [JsonProperty("choices")] public List<string> Choices = new List<string>();
        [JsonProperty("timeout_ms")] public long TimeoutMs;
        [JsonProperty("show_in_ms")] public long ShowInMs;
    }

    public class AugmentPicked
    {
        [JsonProperty("match_id")] public string MatchId;
        [JsonProperty("round")] public int Round;
        [JsonProperty("id")] public string Id;
        [JsonProperty("selected")] public List<string> Selected = new List<string>();
    }

    public class PartyMember
    {
        [JsonProperty("profile")] public Profile Profile;
        [JsonProperty("host")] public bool Host;
        /// <summary>Team number or null = ungrouped / solo.</summary>
        [JsonProperty("team")] public int? Team;
        /// <summary>Team captain (server-set).</summary>
        [JsonProperty("captain")] public bool Captain;
        /// <summary>Standing spectator.</summary>
        [JsonProperty("spectator")] public bool Spectator;
        /// <summary>Last finished game's outcome.</summary>
        [JsonProperty("last_place")] public int? LastPlace;
        /// <summary>
        /// Null when no finished game is recorded or the key is absent, like LastPlace.
        /// </summary>
        [JsonProperty("last_score")] public long? LastScore;
    }

    public class PartyState
    {
        [JsonProperty("code")] public string Code;
        [JsonProperty("kind")] public string Kind = "custom";
        [JsonProperty("members")] public List<PartyMember> Members = new List<PartyMember>();
        [JsonProperty("game_version")] public int GameVersion;
        [JsonProperty("options")] public PartyOptions Options;
        /// <summary>
        /// Replace is needed because the initializer already holds the seven default entries; with
        /// Newtonsoft's default reuse, incoming entries would be appended after them instead of
        /// replacing them. A missing key keeps the defaults.
        /// </summary>
        [JsonProperty("team_palette", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<TeamDefinition> TeamPalette = Proto.DefaultTeamPalette();
        [JsonProperty("allowed_modes")]
        public List<string> AllowedModes = new List<string>();
        [JsonProperty("in_game")] public bool InGame;
        [JsonProperty("watchable")] public bool Watchable = false;
        /// <summary>
        /// Null when the key is absent or null.
        /// </summary>
        [JsonProperty("start_in_ms")] public long? StartInMs;
    }

    public class PartyPlayerState
    {
        [JsonProperty("steam_id")] public string SteamId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("score")] public long Score;
        [JsonProperty("deaths")] public int Deaths;
        [JsonProperty("done")] public bool Done;
        [JsonProperty("status")] public string Status;
        [JsonProperty("team")] public int? Team;
    }

    public class TeamDefinition
    {
        [JsonProperty("team")] public int Team;
        [JsonProperty("name")] public string Name;
        [JsonProperty("color")] public string Color;
    }

    public class TeamInfo
    {
        [JsonProperty("team")] public int Team;
        [JsonProperty("captain")] public string Captain;
        [JsonProperty("members")] public List<string> Members = new List<string>();
    }

    public class PlayerPick
    {
        [JsonProperty("steam_id")] public string SteamId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("team")] public int? Team;
        /// <summary>"choosing", "locked", or "selected".</summary>
        [JsonProperty("state")] public string State;
        [JsonProperty("tool")] public string Tool;
        /// <summary>
        /// False for "selected" and for any other value.
        /// </summary>
        public bool Locked => State == "locked";
        /// <summary>
        /// True for every state but "selected" and "locked", so a null or unrecognised state counts
        /// as still choosing.
        /// </summary>
        public bool Choosing => State != "selected" && State != "locked";
    }

    public class PlayerVote
    {
        [JsonProperty("steam_id")] public string SteamId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("team")] public int? Team;
        /// <summary>
        /// Nullable, so an absent or null vote stays distinct from an explicit false.
        /// </summary>
        [JsonProperty("vote")] public bool? Vote;
    }

    public class PlayerMoonChoice
    {
        [JsonProperty("steam_id")] public string SteamId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("team")] public int? Team;
        [JsonProperty("moon")] public string Moon;
    }

    public class ToolVotes
    {
        [JsonProperty("tool")] public string Tool;
        [JsonProperty("votes")] public int Votes;
    }

    public class Standing
    {
        [JsonProperty("place")] public int Place;
        [JsonProperty("steam_id")] public string SteamId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("score")] public long Score;
        [JsonProperty("deaths")] public int Deaths;
        [JsonProperty("status")] public string Status;
        [JsonProperty("team")] public int? Team; // ungrouped/solo rows omit it
        [JsonProperty("tiebreak")] public long Tiebreak;
        [JsonProperty("finish_ms")] public long? FinishMs;
        [JsonProperty("completed")] public bool Completed;
        /// <summary>Perfect-game bonus.</summary>
        [JsonProperty("perfect_bonus")] public long PerfectBonus;
        [JsonProperty("members")] public List<string> Members = new List<string>(); // team rows only
    }

    /// <summary>One rolled event: kind is the Proto key, detail the variant
    /// (weather type, infestation type).</summary>
    public class GameEvent
    {
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("detail")] public string Detail;
    }

    /// <summary>
    /// The defaults apply when a key is absent.
    /// </summary>
    public class GameSettings
    {
        [JsonProperty("mode")] public string Mode = "";
        [JsonProperty("seed")] public int Seed;
        [JsonProperty("moon")] public string Moon;
        /// <summary>Single-event field, used when `events` is empty.
        /// `events` (below) is the full list.</summary>
        [JsonProperty("event")] public GameEvent Event;
        [JsonProperty("perfect")] public bool Perfect;
        [JsonProperty("instant_takeoff")] public bool InstantTakeoff;
        [JsonProperty("instant_landing")] public bool InstantLanding;
        [JsonProperty("no_enemy_cap")] public bool NoEnemyCap;
        [JsonProperty("banned")] public List<string> Banned = new List<string>(); // Proto.Tools keys
        [JsonProperty("weather")] public string Weather = "mild";
        /// <summary>All rolled events this game; empty = none.</summary>
        [JsonProperty("events")]
        public List<GameEvent> Events = new List<GameEvent>();
        [JsonProperty("death_penalty")]
        public int DeathPenalty = 10;
        /// <summary>Whether a death costs the dead player/team every item
        /// they hold/own.</summary>
        [JsonProperty("wipe")]
        public bool Wipe = true;
        [JsonProperty("win_condition")]
        public string WinCondition = "value";
        [JsonProperty("target_pct")]
        public int TargetPct = 20;
        [JsonProperty("spawn_mult")]
        public float SpawnMult = 1.0f;
        [JsonProperty("min_inside")]
        public int MinInside = -1;
        [JsonProperty("invincible_enemies")]
        public bool InvincibleEnemies = true;
        [JsonProperty("start_alert")]
        public string StartAlert = "";
        [JsonProperty("lives")]
        public int Lives = PartyOptions.DefaultLives;
        [JsonProperty("start_alert_color")]
        public string StartAlertColor = "#fdac0d";
        /// <summary>
        /// The three mode flags are mutually exclusive; "value" or any unrecognised condition
        /// leaves all of them false.
        /// </summary>
        public bool CountMode => WinCondition == "count";
        public bool KillMode => WinCondition == "kills";
        public bool SpeedrunMode => WinCondition == "speedrun";

        /// <summary>First rolled event of this kind, null if none.</summary>
        public GameEvent Get(string kind)
        {
            // Searches the Events list first, skipping null entries, and returns the first match
            // by kind.
            if (Events != null)
                for (int i = 0; i < Events.Count; i++)
                    if (Events[i] != null && Events[i].Kind == kind) return Events[i];
            // The single Event is checked whenever Events has no match, even if Events is
            // non-empty; EventsLabel instead reads Event only when Events is empty, so a kind
            // found only in Event is reported by Get but not shown in the label.
            return Event != null && Event.Kind == kind ? Event : null;
        }
        public bool Has(string kind) => Get(kind) != null;

        /// <summary>Human-readable, e.g. "BOOOMBERS + DARKNESS".</summary>
        public string EventsLabel(string none = "no event")
        {
            var parts = new List<string>();
            // A non-empty list wins over the single Event, even if all its entries are null.
            if (Events != null && Events.Count > 0)
            {
                // Null entries are skipped, so a list holding only nulls produces no parts.
                foreach (var e in Events) if (e != null) parts.Add(Proto.EventLabel(e.Kind, e.Detail));
            }
            else if (Event != null) parts.Add(Proto.EventLabel(Event.Kind, Event.Detail));
            // For example, [booombers, darkness] gives "BOOOMBERS + DARKNESS", and no parts at all
            // return the caller's none text.
            return parts.Count == 0 ? none : string.Join(" + ", parts);
        }
    }

    public class RatingChange
    {
        [JsonProperty("tr_before")] public double TrBefore;
        [JsonProperty("tr_after")] public double TrAfter;
        [JsonProperty("glicko_before")] public double GlickoBefore;
        [JsonProperty("glicko_after")] public double GlickoAfter;
        [JsonProperty("rd_after")] public double RdAfter;
        [JsonProperty("rank_before")] public string RankBefore;
        [JsonProperty("rank_after")] public string RankAfter;
        /// <summary>
        /// The hidden flags come straight from the payload; no Rd threshold is applied here, unlike
        /// Profile.IsRatingHidden.
        /// </summary>
        [JsonProperty("rating_hidden_before")] public bool RatingHiddenBefore;
        [JsonProperty("rating_hidden_after")] public bool RatingHiddenAfter;

        [JsonIgnore] public string DisplayRankBefore => RatingHiddenBefore ? Proto.UnknownRank : RankBefore;
        [JsonIgnore] public string DisplayRankAfter => RatingHiddenAfter ? Proto.UnknownRank : RankAfter;

        /// <summary>
        /// Interpolates from the old to the new rating as progress runs from 0 to 1, e.g. 10 to 12
        /// at 0.5 gives "11.00 TR". If the old rating was hidden, it shows the new value from the
        /// start; if the new one is hidden, it shows "?".
        /// </summary>
        public string TrText(float progress) => RatingHiddenAfter ? "?" :
            $"{(RatingHiddenBefore ? TrAfter : TrBefore + (TrAfter - TrBefore) * progress):0.00} TR";
        /// <summary>
        /// The sign comes from the full change and the size from the scaled change, e.g. 10 to 12
        /// at 0.5 gives "+1.00", and no change gives "+0.00". Falls give their own minus sign, and
        /// if either side is hidden the result is empty.
        /// </summary>
        public string DeltaText(float progress) => RatingHiddenBefore || RatingHiddenAfter ? ""
            : (TrAfter >= TrBefore ? "+" : "") + ((TrAfter - TrBefore) * progress).ToString("0.00");
        /// <summary>
        /// Both values are rounded to whole numbers, e.g. 1523.6 and 87.2 give "Glicko 1524 ±87".
        /// </summary>
        public string GlickoText => RatingHiddenAfter ? "?" : $"Glicko {GlickoAfter:0} ±{RdAfter:0}";
    }
}
