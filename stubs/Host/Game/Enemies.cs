// Stand-in for the host game's enemy classes: plain state for the plug-in's code; not the real game.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public bool canDie = true, spawningDisabled;
    public int MaxCount = 1, numberSpawned;
    public float PowerLevel = 1f;
}

public class Unnamed_EnemyBehaviourState { }

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3, currentBehaviourStateIndex;
    public bool isEnemyDead, inSpecialAnimation, ventAnimationFinished;
    public Vector3 serverPosition;
    public Animator creatureAnimator;
    public NetworkObject thisNetworkObject;
    public Unnamed_EnemyBehaviourState[] enemyBehaviourStates = new Unnamed_EnemyBehaviourState[0];
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];

    [MethodImpl(NoInlining)]
    public virtual void HitEnemyOnLocalClient(int force, PlayerControllerB playerWhoHit)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && enemyType != null && enemyType.canDie) isEnemyDead = true;
    }
    // Gives the enemy's power back to the round's budget.
    [MethodImpl(NoInlining)]
    public void SubtractFromPowerLevel()
    {
        // Each call here subtracts the power again; the game's version keeps a flag so an enemy
        // gives back its power only once.
        if (RoundManager.Instance != null && enemyType != null) RoundManager.Instance.currentEnemyPower -= enemyType.PowerLevel;
    }
}

public class CentipedeAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class RedLocustBees : EnemyAI { }
