using BepInEx.Bootstrap;
using GameNetcodeStuff;
using System;
using Unity.Netcode;
using UnityEngine;

namespace LCF.Game;

/// <summary>
/// Lets a player with Second Chance survive one lethal hit per life with one point of health.
/// </summary>
internal static class AugmentSecondChance
{
    static PlayerControllerB _player;
    static PlayerControllerB _pendingHealthSync;
    static MatchSession _match;
    static string _matchId;
    static bool _used,_dead;

    /// <summary>
    /// Starts a match-scoped life for the locally owned augment body.
    /// </summary>
    internal static void Observe(PlayerControllerB player)
    {
        var match=GameDirector.M;
        if(!GameDirector.Active||GameDirector.S?.Mode!="augment"||match==null||!match.IsParty||
            match.IsSpectator||match.Eliminated||GameDirector.SpectatorClient||
            match.Phase!=MatchPhase.Playing||player==null||!player.IsOwner)return;
        // A new match, match id or body rearms the perk.
        if(match!=_match||match.MatchId!=_matchId||player!=_player)
        {
            _match=match;_matchId=match.MatchId;_player=player;_used=false;_dead=false;
        }
        if(player.isPlayerDead){_dead=true;return;}
        // A death followed by a living body rearms it for the next life.
        if(_dead){_dead=false;_used=false;}
    }

    /// <summary>
    /// Converts lethal owner damage into one last point of health.
    /// A normal fall keeps vanilla death even through Soft Landing.
    /// </summary>
    internal static int LimitDamage(PlayerControllerB player,int damage,CauseOfDeath cause)
    {
        if(!AugmentRules.Personal(player)||!AugmentRules.Has("second_chance")||damage<=0||
            player.health<=0||damage<player.health||cause.ToString()=="Gravity")return damage;
        // A healthy player is saved only from hits of 50 or more.
        if(!player.criticallyInjured&&damage<50)return damage;
        // When the game forbids death, the hit is left unchanged.
        if(Compat.Call(player,"AllowPlayerDeath") is bool allowed&&!allowed)return damage;
        Observe(player);
        if(_used)return damage;
        _used=true;
        // A critically injured player needs no follow-up sync.
        if(!player.criticallyInjured)_pendingHealthSync=player;
        // With 30 health, 29 damage is dealt and 1 remains.
        return Math.Max(0,player.health-1);
    }

    internal static void CompleteDamage(PlayerControllerB player)
    {
        if(_pendingHealthSync!=player||player==null)return;
        _pendingHealthSync=null;
        if(AugmentRules.Personal(player)&&player.health==1)
            Compat.Call(player,Compat.Get(player,"IsServer",false)?"DamagePlayerClientRpc":
                "DamagePlayerServerRpc",0,player.health);
    }

    internal static void Reset()
    {
        _player=null;_pendingHealthSync=null;_match=null;_matchId=null;_used=_dead=false;
    }
}
