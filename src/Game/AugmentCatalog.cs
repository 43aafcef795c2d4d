/*
 * Keeps a fixed list of augments, each with English and Korean text and an icon path built from
 * its id, and finds an entry by its id. AugmentEntry copies its text from the constructor and
 * derives Icon once; AugmentCatalog.Entries holds the list and Find searches it.
 */
using System;
using System.Linq;

namespace LCF.Game;

/// <summary>Per-entry data. Icon derives from Id; KoName/KoDescription hold the Korean text.</summary>
public sealed class AugmentEntry
{
    /// <summary>
    /// Id is the key that Find matches exactly, and it also forms the file name inside Icon.
    /// </summary>
    public readonly string Id;
    public readonly string Name;
    public readonly string Description;
    public readonly string Icon;
    public readonly string KoName;
    public readonly string KoDescription;

    /// <summary>
    /// Stores every argument as given, with no null or empty checks.
    /// </summary>
    public AugmentEntry(string id, string name, string description, string koName, string koDescription)
    {
        Id = id;
        Name = name;
        Description = description;
        KoName = koName;
        KoDescription = koDescription;
        // Worked example: the id "fleet_foot" gives "scraps/fleet_foot.png". A null id
        // concatenates as an empty string, giving "scraps/.png".
        Icon = "scraps/" + id + ".png";
    }
}

/// <summary>Every augment this client implements. Data only.</summary>
public static class AugmentCatalog
{
    /// <summary>
    /// Lookups match on Id, not on Name, and the two can differ: the entry with Id "lucky_strike"
    /// shows the name "Bug Slayer". Find scans the array in order, so if two entries shared an id,
    /// only the first would ever be returned.
    /// </summary>
    public static readonly AugmentEntry[] Entries =
    {
        new AugmentEntry("second_wind", "Second Wind", "Natural stamina recovery +20%.",
            "고른 호흡", "자연 스태미나 회복량이 20% 증가합니다."),
        new AugmentEntry("fleet_foot", "Fleet Foot", "Movement speed +20%.", "가벼운 발", "이동 속도가 20% 증가합니다."),
        new AugmentEntry("high_step", "High Step", "Jump force +20%.", "높은 발걸음", "점프력이 20% 증가합니다."),
        new AugmentEntry("long_reach", "Long Reach", "Item pickup reach +20%.",
            "긴 팔", "아이템을 집을 수 있는 거리가 20% 증가합니다."),
        new AugmentEntry("light_pack", "Light Pack", "The weight added by inventory items is reduced by 20%.",
            "짐 정리", "인벤토리 아이템으로 추가되는 무게가 20% 감소합니다."),
        new AugmentEntry("steady_grip", "Steady Grip", "Carry up to two two-handed items and switch between slots.",
            "양손 운반", "양손 아이템을 최대 2개 소지하고 슬롯을 바꿀 수 있습니다."),
        new AugmentEntry("soft_landing", "Soft Landing", "Fall damage through the normal damage system -40%.",
            "부드러운 착지", "일반 피해 처리로 받는 낙하 피해가 40% 감소합니다."),
        new AugmentEntry("sure_footed", "Sure Footed", "Sinking accumulation -40%.",
            "단단한 디딤", "모래 등에 가라앉는 수치의 증가량이 40% 감소합니다."),
        new AugmentEntry("field_medic", "Field Medic", "Every 20 seconds, heal 3 HP if undamaged for 10 seconds. Respects the health cap.",
            "자가 처치", "20초마다 최근 10초간 피해가 없으면 체력을 3 회복합니다. 최대 체력은 넘지 않습니다."),
        new AugmentEntry("lucky_strike", "Bug Slayer", "Shovel or knife hits instantly kill vanilla Hoarding Bugs and Snare Fleas. Other enemies are unaffected.",
            "벌레 학살자", "삽·칼 공격 한 번으로 바닐라 비축벌레·올가미벼룩을 처치합니다. 다른 적에게는 적용되지 않습니다."),
        new AugmentEntry("fog_vision", "Fog Vision", "Removes fog from your own view.", "안개 시야", "자신의 시야에서 안개를 제거합니다."),
        new AugmentEntry("night_vision", "Night Vision", "Brightens your own view in darkness.", "야간 시야", "어두운 곳에서 자신의 시야를 밝힙니다."),
        new AugmentEntry("battery_saver", "Battery Saver", "Held tools consume 40% less battery during normal use. Does not recharge batteries.",
            "절전 장치", "손에 든 도구의 일반 사용 배터리 소모가 40% 감소합니다. 배터리를 충전하지는 않습니다."),
        new AugmentEntry("treasure_sense", "Treasure Sense", "Shows the direction and distance to the nearest loose scrap within 25 m.",
            "고철 감지", "25m 안에서 바닥에 놓인 가장 가까운 고철의 방향과 거리를 표시합니다."),
        new AugmentEntry("second_chance", "Second Chance", "Once per life, survive a fatal normal hit with 1 HP. Does not prevent falls or instant kills.",
            "두 번째 기회", "목숨당 한 번, 치명적인 일반 피해를 체력 1로 버팁니다. 낙하와 즉사는 막지 못합니다."),
        new AugmentEntry("key_master", "Key Master", "Unlock locked doors when you interact with them.", "만능 열쇠", "잠긴 문과 상호작용하면 잠금을 해제합니다."),
    };

    /// <summary>
    /// A null id returns null without scanning the array. Otherwise the scan is linear, and the
    /// ordinal comparison is case-sensitive, so "Fleet_Foot" finds nothing. An unknown id also
    /// yields null, so callers must handle a null result.
    /// </summary>
    public static AugmentEntry Find(string id) => id == null
        ? null : Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));
}
