/*
 * Applies the augment-mode perks to the locally owned player during a live party match. A
 * per-frame Tick captures the player's original movement, jump and reach values, scales them by
 * the selected augments, and writes them back through Restore whenever the player stops
 * qualifying. Harmony patches on the player's update, grab, item switch, damage and death methods,
 * and on local enemy hits, go through the same Personal and Has checks, so each effect shuts off
 * once the match leaves the playing phase. A selection window keeps a protection timer bound to
 * one match and player, and SetSelected keeps at most three catalog-known augment ids.
 */
using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices; using BepInEx.Bootstrap; using GameNetcodeStuff; using HarmonyLib; using Unity.Netcode; using UnityEngine;
namespace LCF.Game;
public static class AugmentRules
{
    /// <summary>
    /// Ordinal set of chosen augment ids; SetSelected fills it and caps it at three, and Has reads
    /// it.
    /// </summary>
    static readonly HashSet<string> Selected=new(System.StringComparer.Ordinal);
    /// <summary>
    /// Baselines captured when Tick first sees _player; Restore writes them back, so they must be
    /// read before any scaling is applied.
    /// </summary>
    static PlayerControllerB _player; static float _speed,_jump,_reach,_nextHeal,_lastDamage;
    static int _lastHealth; static bool _weightChanged;
    /// <summary>
    /// Selection protection is bound to one match object, match id and player;
    /// SelectionProtectionRemaining returns zero when any of them differs from the current ones.
    /// </summary>
    static string _selectionMatchId; static MatchSession _selectionMatch; static PlayerControllerB _selectionPlayer;
    static bool _selecting; static float _selectionProtectedUntil;
    /// <summary>
    /// Resolved once by name, trying ActivateItemRpc before ActivateItemServerRpc; if neither
    /// exists it stays null and the jetpack sync call is skipped.
    /// </summary>
    static readonly MethodInfo ItemActivationRpc=AccessTools.Method(typeof(GrabbableObject),"ActivateItemRpc")??
        AccessTools.Method(typeof(GrabbableObject),"ActivateItemServerRpc");
    /// <summary>
    /// Participant means an active augment-mode party match in which the local client is neither
    /// spectating nor eliminated.
    /// </summary>
    static bool Participant=>GameDirector.Active&&GameDirector.S?.Mode=="augment"&&GameDirector.M?.IsParty==true&&
        !GameDirector.M.IsSpectator&&!GameDirector.M.Eliminated&&!GameDirector.SpectatorClient;
    /// <summary>
    /// Enabled narrows Participant to the Playing phase of an undecided, non-layout match; Personal
    /// further requires a live, owned, player-controlled body.
    /// </summary>
    static bool Enabled=>Participant&&GameDirector.M.Phase==MatchPhase.Playing&&!GameDirector.M.Decided&&!GameDirector.M.IsLayout;
    internal static bool Personal(PlayerControllerB p)=>Enabled&&p!=null&&p.IsOwner&&p.isPlayerControlled&&!p.isPlayerDead;
    internal static bool Has(string id)=>Enabled&&Selected.Contains(id);
    /// <summary>Ends the locked-health window as soon as the owner closes or abandons selection.</summary>
    public static void BeginSelectionProtection(string matchId,float timeoutSeconds)
    {
        // Only the Loading and Playing phases of the current match open a window.
        if(!Participant||matchId!=GameDirector.M.MatchId||GameDirector.M.Phase!=MatchPhase.Loading&&
            GameDirector.M.Phase!=MatchPhase.Playing)return;
        _selectionMatchId=matchId;_selectionMatch=GameDirector.M;
        _selectionPlayer=GameNetworkManager.Instance?.localPlayerController;_selecting=true;
        // Protection lasts the timeout, with negatives treated as zero, plus ten seconds; a
        // timeout of 15 at time 100 protects until 125.
        _selectionProtectedUntil=Time.realtimeSinceStartup+System.Math.Max(0f,timeoutSeconds)+10;
    }
    public static void EndSelectionProtection()
    {
        if(!_selecting)return;
        // Closing sets the deadline to ten seconds from now, which can shorten or extend the
        // earlier one; calls when no window is open do nothing.
        _selecting=false;_selectionProtectedUntil=Time.realtimeSinceStartup+10;
    }
    /// <summary>Pauses jetpack fuel at the exact local presentation point.</summary>
    public static void OnSelectionShown(string matchId,float remainingSeconds)
    {
        // NaN and infinite remaining times are rejected so the deadline set in
        // BeginSelectionProtection stays finite.
        if(!Participant||string.IsNullOrEmpty(matchId)||matchId!=GameDirector.M.MatchId||GameDirector.M.Phase!=
            MatchPhase.Playing||float.IsNaN(remainingSeconds)||float.IsInfinity(remainingSeconds))return;
        var p=GameNetworkManager.Instance?.localPlayerController;
        if(p==null||!p.IsOwner||!p.isPlayerControlled||p.isPlayerDead)return;
        BeginSelectionProtection(matchId,remainingSeconds);
        // Acts only on a jetpack this player owns, holds and was last held by, and that is either
        // activated or has jetpack controls engaged and not being disabled.
        if(p.currentlyHeldObjectServer is not JetpackItem jetpack||!jetpack.IsOwner||jetpack.playerHeldBy!=p||
            Compat.Get(jetpack,"previousPlayerHeldBy") as PlayerControllerB!=p||
            !Compat.Get(jetpack,"jetpackActivated",false)&&(!p.jetpackControls||p.disablingJetpackControls))return;
        // The local deactivation runs first; if it throws, the error is logged and the network
        // sync below is still attempted.
        jetpack.isBeingUsed=false;
        try{jetpack.ItemActivate(false,false);}
        catch(System.Exception e){Plugin.Log?.LogWarning("LCF augment jetpack local stop failed: "+e.Message);}
        // The stop is sent over the network only when the item syncs its use function.
        if(jetpack.itemProperties!=null&&jetpack.itemProperties.syncUseFunction)
            try{ItemActivationRpc?.Invoke(jetpack,new object[]{false,false});}
            catch(System.Exception e){
                // Reflection wraps thrown errors in TargetInvocationException, so the inner
                // message is logged when there is one.
                string message=e is TargetInvocationException?e.InnerException?.Message??e.Message:e.Message;
                Plugin.Log?.LogWarning("LCF augment jetpack stop sync failed: "+message);
            }
    }
    /// <summary>
    /// Returns seconds left of protection for this player, or zero once the match, id, phase or
    /// player no longer matches the recorded window; a null recorded player accepts any qualifying
    /// owner.
    /// </summary>
    internal static float SelectionProtectionRemaining(PlayerControllerB p)
    {
        if(!Participant||p==null||!p.IsOwner||!p.isPlayerControlled||p.isPlayerDead||
            GameDirector.M.Decided||GameDirector.M.IsLayout||_selectionPlayer!=null&&_selectionPlayer!=p||
            GameDirector.M.Phase!=MatchPhase.Loading&&
            GameDirector.M.Phase!=MatchPhase.Playing||_selectionMatch!=GameDirector.M||
            _selectionMatchId!=GameDirector.M.MatchId)return 0;
        return Mathf.Max(0,_selectionProtectedUntil-Time.realtimeSinceStartup);
    }
    public static void SetSelected(IEnumerable<string> ids)
    {
        // Medic state is read before clearing so the heal timer is reset only when field_medic is
        // newly selected.
        bool hadMedic=Selected.Contains("field_medic");
        Selected.Clear();
        // Outside a party augment match the selection stays empty.
        if(GameDirector.S?.Mode!="augment"||GameDirector.M==null||!GameDirector.M.IsParty||GameDirector.M.IsSpectator)return;
        if(ids==null)return;
        // Unknown ids are skipped and valid ids after the third are dropped; a repeated id adds
        // nothing because the set ignores it.
        foreach(var id in ids)if(AugmentCatalog.Find(id)!=null&&Selected.Count<3)Selected.Add(id);
        // The medic acquires a fresh full interval on the transition to selected; it never stacks across duplicates.
        if(!hadMedic&&Selected.Contains("field_medic"))_nextHeal=Time.time+20;
    }
    /// <summary>
    /// Also clears Second Chance state, the selection and the protection window, so a new match
    /// starts with nothing carried over.
    /// </summary>
    public static void Reset(){Restore();AugmentSecondChance.Reset();Selected.Clear();_selectionMatchId=null;
        _selectionMatch=null;_selectionPlayer=null;_selecting=false;_selectionProtectedUntil=0;}
    /// <summary>Removes temporary movement, reach and weight changes.</summary>
    static void Restore()
    {
        PersonalAugmentEffects.Restore();
        // Baselines go back only to the player they came from; carry weight is recomputed from the
        // held items rather than from a saved value.
        if(_player!=null){_player.movementSpeed=_speed;_player.jumpForce=_jump;
            Compat.Set(_player,"grabDistance",_reach);
            if(_weightChanged)_player.carryWeight=VanillaWeight(_player);}
        // Clearing _player makes the next Tick capture fresh baselines.
        _player=null;_weightChanged=false;_nextHeal=0;_lastDamage=0;_lastHealth=0;
    }
    public static void Tick(PlayerControllerB p)
    {
        // Second Chance observes the player on every tick, even when perks are off, so it can see
        // a death and the following new life.
        AugmentSecondChance.Observe(p);
        if(!Personal(p)){Restore();return;}
        // On the first tick or a new player, the previous player is restored before baselines are
        // captured and the heal and damage clocks restart.
        if(_player!=p){Restore();_player=p;_speed=p.movementSpeed;_jump=p.jumpForce;
            _reach=Compat.Get(p,"grabDistance",5f);
            _nextHeal=Time.time+20;_lastDamage=Time.time;_lastHealth=p.health;}
        PersonalAugmentEffects.Tick(p);
        // A health drop since the last tick counts as damage for the medic's ten-second rule,
        // including damage that bypassed Damage.
        if(p.health<_lastHealth)_lastDamage=Time.time;
        _lastHealth=p.health;
        // Values are recomputed from the baselines every tick, so the 1.2 multipliers never
        // compound.
        p.movementSpeed=ExpectedMovement(p,_speed);
        p.jumpForce=ExpectedJump(p,_jump);
        // With long_reach a baseline reach of 5 becomes 6.
        Compat.Set(p,"grabDistance",_reach*(Has("long_reach")?1.2f:1));
        // light_pack rewrites carry weight every tick; when it is deselected the vanilla weight is
        // written once and the flag cleared.
        if(Has("light_pack")){p.carryWeight=ExpectedCarryWeight(p,VanillaWeight(p));_weightChanged=true;}
        else if(_weightChanged){p.carryWeight=VanillaWeight(p);_weightChanged=false;}
        if(Has("field_medic")&&Time.time>=_nextHeal)
        {
            // The timer advances every 20 seconds whether or not a heal happens.
            _nextHeal=Time.time+20;
            // Hardcore caps healing at 20 instead of 100.
            int cap=GameDirector.S.Has("hardcore")?20:100;
            // Heals 3 only when alive, below the cap and at least 10 seconds past the last damage;
            // health 19 under hardcore becomes 20, not 22.
            if(p.health>0&&p.health<cap&&Time.time-_lastDamage>=10)
            {
                p.health=System.Math.Min(cap,p.health+3);_lastHealth=p.health;
                // Zero damage carrying the new health pushes the value over the network, using the
                // client RPC on the server and the server RPC elsewhere.
                Compat.Call(p,Compat.Get(p,"IsServer",false)?"DamagePlayerClientRpc":"DamagePlayerServerRpc",
                    0,p.health);
                if(HUDManager.Instance!=null)Compat.Call(HUDManager.Instance,"UpdateHealthUI",p.health,false);
            }
        }
    }
    public static float ExpectedMovement(PlayerControllerB p,float baseline)
    {
        // Players who aren't Personal get the baseline unchanged.
        if(!Personal(p))return baseline;
        return baseline*(Has("fleet_foot")?1.2f:1);
    }
    public static float ExpectedJump(PlayerControllerB p,float baseline)=>baseline*(Personal(p)&&Has("high_step")?1.2f:1);
    /// <summary>
    /// Each item adds 80% of its weight above 1: items of 1.5 and 1.3 give 1+0.4+0.24=1.64 instead
    /// of 1.8, clamped to 1..10; no_weight forces 1.
    /// </summary>
    public static float ExpectedCarryWeight(PlayerControllerB p,float vanilla)
    {
        if(!Personal(p)||!Has("light_pack"))return vanilla;
        if(GameDirector.S.Has("no_weight"))return 1;
        float weight=1;
        if(p.ItemSlots!=null)foreach(var item in p.ItemSlots)
            if(item!=null&&item.itemProperties!=null)weight+=(item.itemProperties.weight-1)*.8f;
        return Mathf.Clamp(weight,1,10);
    }
    /// <summary>
    /// Each item adds its full weight above 1 on top of 1, clamped to 1..10; no_weight forces 1.
    /// </summary>
    static float VanillaWeight(PlayerControllerB p)
    {
        if(GameDirector.S!=null&&GameDirector.S.Has("no_weight"))return 1;
        float weight=1;
        if(p.ItemSlots!=null)foreach(var item in p.ItemSlots)
            if(item!=null&&item.itemProperties!=null)weight+=item.itemProperties.weight-1;
        return Mathf.Clamp(weight,1,10);
    }
    public static int TwoHandedLimit(PlayerControllerB p)
    {
        // allow_twohanded lifts the limit entirely; otherwise steady_grip allows two two-handed
        // items instead of one.
        if(GameDirector.S!=null&&GameDirector.S.Has("allow_twohanded"))return int.MaxValue;
        return Personal(p)&&Has("steady_grip")?2:1;
    }
    public static bool CanGrab(PlayerControllerB p,GrabbableObject item)
    {
        if(item==null||item.itemProperties==null||!item.itemProperties.twoHanded)return true;
        // Counts two-handed items already in slots and compares that count with the limit; items
        // that aren't two-handed always pass.
        int held=p.ItemSlots?.Count(o=>o!=null&&o.itemProperties!=null&&o.itemProperties.twoHanded)??0;
        return held<TwoHandedLimit(p);
    }
    /// <summary>
    /// The Update and LateUpdate patches both snapshot before the vanilla method and adjust after
    /// it; only LateUpdate applies the stamina bonus, so second_wind acts once per frame.
    /// </summary>
    [HarmonyPatch]static class UpdatePatch
    {
        static MethodBase TargetMethod()=>AccessTools.Method(typeof(PlayerControllerB),"Update");
        static void Prefix(PlayerControllerB __instance,out Frame __state)=>__state=Snapshot(__instance);
        static void Postfix(PlayerControllerB __instance,Frame __state)=>AfterVanilla(__instance,__state,false);
    }
    [HarmonyPatch]static class LatePatch
    {
        static MethodBase TargetMethod()=>AccessTools.Method(typeof(PlayerControllerB),"LateUpdate");
        static void Prefix(PlayerControllerB __instance,out Frame __state)=>__state=Snapshot(__instance);
        static void Postfix(PlayerControllerB __instance,Frame __state)=>AfterVanilla(__instance,__state,true);
    }
    [HarmonyPatch]static class SlayerPatch
    {
        static MethodBase TargetMethod()=>AccessTools.Method(typeof(EnemyAI),"HitEnemyOnLocalClient");
        /// <summary>
        /// Runs before the local enemy hit and may raise its force; it never cancels the hit.
        /// </summary>
        static bool Prefix(EnemyAI __instance,ref int force,PlayerControllerB playerWhoHit)=>
            ApplySlayerHit(playerWhoHit,__instance,ref force,false);
    }
    [HarmonyPatch]static class GrabPatch
    {
        static MethodBase TargetMethod()=>AccessTools.Method(typeof(PlayerControllerB),"BeginGrabObject");
        static bool Prefix(PlayerControllerB __instance,out bool __state)
        {
            __state=false;
            // Only steady_grip holders without allow_twohanded are handled; everyone else grabs
            // normally.
            if(!Personal(__instance)||!Has("steady_grip")||GameDirector.S.Has("allow_twohanded"))return true;
            // The ray uses the current grab distance and interactable mask, with defaults; a hit
            // without a GrabbableObject passes null, which CanGrab allows.
            if(__instance.gameplayCamera!=null&&Physics.Raycast(new Ray(
                __instance.gameplayCamera.transform.position,__instance.gameplayCamera.transform.forward),out var hit,
                Compat.Get(__instance,"grabDistance",5f),Compat.Get(__instance,"interactableObjectsMask",
                    1073742656))&&!CanGrab(__instance,
                hit.collider.GetComponent<GrabbableObject>()))return false;
            // Clears twoHanded for the vanilla grab and keeps the old value for the postfix.
            __state=__instance.twoHanded;__instance.twoHanded=false;return true;
        }
        static void Postfix(PlayerControllerB __instance,bool __state)
        {
            // The flag returns only if no grab animation began; otherwise it stays cleared.
            if(__state&&!__instance.isGrabbingObjectAnimation)__instance.twoHanded=true;
        }
    }
    /// <summary>
    /// Clears twoHanded during slot switches for steady_grip holders, then sets it from whatever
    /// item is held afterward; method names not found are skipped.
    /// </summary>
    [HarmonyPatch]static class SwitchPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach(string name in new[]{"ScrollMouse_performed","SwitchItem_performed","SwitchItemSlots"})
            {
                var method=AccessTools.Method(typeof(PlayerControllerB),name);
                if(method!=null)yield return method;
            }
        }
        static void Prefix(PlayerControllerB __instance,out bool __state)
        {
            __state=Personal(__instance)&&Has("steady_grip")&&__instance.twoHanded;
            if(__state)__instance.twoHanded=false;
        }
        static void Postfix(PlayerControllerB __instance,bool __state)
        {
            if(__state)__instance.twoHanded=__instance.currentlyHeldObjectServer!=null&&
                __instance.currentlyHeldObjectServer.itemProperties!=null&&
                __instance.currentlyHeldObjectServer.itemProperties.twoHanded;
        }
    }
    [HarmonyPatch]static class DamagePatch
    {
        static MethodBase TargetMethod()=>AccessTools.Method(typeof(PlayerControllerB),"DamagePlayer");
        /// <summary>
        /// First priority so protection and damage changes are applied before other prefixes run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(PlayerControllerB __instance,ref int damageNumber,CauseOfDeath causeOfDeath)
        {
            // Returning false skips vanilla damage entirely while selection protection holds.
            if(PlayerProtection.IsProtected(__instance))return false;
            damageNumber=AugmentRules.Damage(__instance,damageNumber,causeOfDeath);
            return true;
        }
        static void Postfix(PlayerControllerB __instance)
        {
            // After vanilla damage lands, Second Chance can push the one remaining health point
            // over the network.
            AugmentSecondChance.CompleteDamage(__instance);
        }
    }
    [HarmonyPatch]static class SelectionDeathPatch
    {
        static MethodBase TargetMethod()=>AccessTools.Method(typeof(PlayerControllerB),"KillPlayer");
        [HarmonyPriority(Priority.First)]
        static bool Prefix(PlayerControllerB __instance)=>!PlayerProtection.IsProtected(__instance);
        static void Postfix(PlayerControllerB __instance)=>AugmentSecondChance.Observe(__instance);
    }
    /// <summary>
    /// Passed from prefix to postfix; Valid is false when the player wasn't Personal, so
    /// AfterVanilla does nothing.
    /// </summary>
    internal struct Frame{internal bool Valid;internal float Sprint,Sink;}
    internal static Frame Snapshot(PlayerControllerB p)=>Personal(p)?new Frame{Valid=true,Sprint=p.sprintMeter,
        Sink=Compat.Get(p,"sinkingValue",0f)}:default;
    internal static void AfterVanilla(PlayerControllerB p,Frame before,bool stamina=true)
    {
        if(!before.Valid||!Personal(p))return;
        // Only stamina regained this frame is boosted by a fifth: going from 0.5 to 0.6 ends at
        // 0.62, clamped to 1.
        if(stamina){float gain=p.sprintMeter-before.Sprint;
            if(gain>0&&Has("second_wind"))
                p.sprintMeter=Mathf.Clamp01(p.sprintMeter+gain*.2f);}
        ReduceIncrease(p,"sinkingValue",before.Sink,"sure_footed");
    }
    // Negative changes remain intact; only the frame's newly accumulated force is reduced.
    static void ReduceIncrease(PlayerControllerB p,string field,float before,string id)
    {
        // Keeps 60% of the rise: sinking from 0.2 to 0.7 ends at 0.5.
        if(!Has(id))return;
        float after=Compat.Get(p,field,before);
        if(after>before)Compat.Set(p,field,before+(after-before)*.6f);
    }
    internal static int Damage(PlayerControllerB p,int amount,CauseOfDeath cause)
    {
        // Non-Personal players and non-positive amounts pass unchanged; real damage restarts the
        // medic's ten-second wait.
        if(!Personal(p)||amount<=0)return amount;
        _lastDamage=Time.time;
        float multiplier=1;
        // The cause is matched by name; soft_landing cuts fall damage to 60%.
        if(cause.ToString()=="Gravity"&&Has("soft_landing"))multiplier*=.6f;
        // Rounds up with a small epsilon against float error and never below 1: 50 becomes 30, and
        // 1 stays 1.
        int result=Mathf.Max(1,Mathf.CeilToInt(amount*multiplier-.0001f));
        // Second Chance has the last word and may lower a lethal hit.
        return AugmentSecondChance.LimitDamage(p,result,cause);
    }
    internal static bool SlayerTarget(PlayerControllerB player,EnemyAI enemy,int force)
    {
        // lucky_strike applies only to live, spawned, killable hoarder bugs and centipedes matched
        // by exact type, hit with a shovel or the game assembly's KnifeItem.
        if(!Personal(player)||force<=0||enemy==null||enemy.isEnemyDead||enemy.enemyType==null||
            enemy.NetworkObject==null||!enemy.NetworkObject.IsSpawned)return false;
        var type=enemy.GetType();
        if(type!=typeof(HoarderBugAI)&&type!=typeof(CentipedeAI)||!Has("lucky_strike")||!enemy.enemyType.canDie||
            enemy.enemyHP<=0)return false;
        var held=player.currentlyHeldObjectServer;
        return held is Shovel||(held!=null&&held.GetType().FullName=="KnifeItem"&&
            held.GetType().Assembly==typeof(EnemyAI).Assembly);
    }
    internal static bool ApplySlayerHit(PlayerControllerB player,EnemyAI enemy,ref int force,bool legacyGiant)
    {
        if(!SlayerTarget(player,enemy,force))return true;
        // Force is raised to at least the enemy's remaining health, so force 1 against health 3
        // becomes 3; the vanilla hit still runs.
        force=System.Math.Max(force,enemy.enemyHP);
        return true;
    }
}
