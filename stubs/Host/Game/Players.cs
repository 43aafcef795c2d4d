// Stand-in for the host game's player, settings and voice classes: plain state for the plug-in's code; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId, playerClientId, playerSteamId;
        public string playerUsername = "Player";
        public int health = 100, isMovementHindered, sourcesCausingSinking, oldConnectedPlayersAmount;
        public bool isPlayerControlled, isPlayerDead, criticallyInjured, hasBeenCriticallyInjured, bleedingHeavily, hasBegunSpectating;
        public bool activatingItem, disablingJetpackControls, jetpackControls, holdingWalkieTalkie, speakingToWalkieTalkie, voiceMuffledByEnemy;
        public bool inShockingMinigame, inSpecialInteractAnimation, inTerminalMenu, isClimbingLadder, isGrabbingObjectAnimation, isHoldingObject;
        public bool disableLookInput, disableMoveInput;
        public bool isInElevator, isInHangarShipRoom, isInsideFactory, isJumping, isSinking, isTypingChat, isUnderwater, setPositionOfDeadPlayer, twoHanded;
        public float cameraUp, oldCameraUp, previousYRot, carryWeight = 1f, hinderedMultiplier = 1f, isInGameOverAnimation, jumpForce, movementSpeed;
        public float sinkingValue, sprintMeter = 1f, updatePlayerLookInterval, grabDistance = 5f;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public EnemyAI inAnimationWithEnemy;
        public PlayerControllerB spectatedPlayerScript;
        public QuickMenuManager quickMenuManager;
        public Unnamed_DeadBody deadBody;
        public Unnamed_ReverbPreset reverbPreset;
        public Light[] allHelmetLights = new Light[0];
        public Light helmetLight, nightVision;
        public Camera gameplayCamera;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip, usernameBillboardText;
        public Transform lowerSpine, spectateCameraPivot, thisPlayerBody;
        public Animator mapRadarDotAnimator, playerBodyAnimator;
        public AudioSource statusEffectAudio;
        public CharacterController thisController;

        [MethodImpl(NoInlining)] void Update() { }
        [MethodImpl(NoInlining)] void LateUpdate() { }
        [MethodImpl(NoInlining)] void BeginGrabObject() { }
        [MethodImpl(NoInlining)] void ScrollMouse_performed() { }
        [MethodImpl(NoInlining)] void SwitchItem_performed() { }
        [MethodImpl(NoInlining)] void SwitchItemSlots() { }
        [MethodImpl(NoInlining)] public void GrabObjectClientRpc(NetworkObjectReference grabbedObject) { }

        /// <summary>
        /// Only two parameters here, and only health changes, down to zero at most; the game's
        /// DamagePlayer takes further optional arguments and also plays its effects.
        /// </summary>
        [MethodImpl(NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) KillPlayer(causeOfDeath);
        }

        /// <summary>
        /// Only flags change here; the game's KillPlayer takes a body velocity first and spawns a
        /// dead body.
        /// </summary>
        [MethodImpl(NoInlining)]
        public void KillPlayer(CauseOfDeath causeOfDeath)
        {
            if (isPlayerDead) return;
            health = 0; isPlayerDead = true; isPlayerControlled = false;
        }

        // The next living, controlled player after the one spectated, in StartOfRound's order.
        [MethodImpl(NoInlining)]
        public void SpectateNextPlayer()
        {
            var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (all == null || all.Length == 0) return;
            int start = System.Array.IndexOf(all, spectatedPlayerScript);
            for (int i = 1; i <= all.Length; i++)
            {
                var p = all[(start + i + all.Length) % all.Length];
                if (p != null && p != this && p.isPlayerControlled && !p.isPlayerDead) { spectatedPlayerScript = p; return; }
            }
        }

        public void ChangeAudioListenerToObject(GameObject addToObject) { }
        public void Crouch(bool crouch) { }
        public void DisableJetpackControlsLocally() { jetpackControls = false; disablingJetpackControls = false; }
        public void DisablePlayerModel(GameObject playerObject, bool enable, bool disableLocalArms) { }
        public void ResetPlayerBloodObjects(bool resetBodyBlood) { }
        public void ResetZAndXRotation() { }
        /// <summary>
        /// Only the position is set here, and withRotation, rot and the other flags are ignored;
        /// the game also turns the player when withRotation is true.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation, float rot, bool allowInteractTrigger, bool enableController) => transform.position = pos;
        public void UpdatePlayerRotationServerRpc(short newRot, short newYRot) { }
    }
}

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        bool _muted;
        /// <summary>
        /// Storing the value is all the setter does here; the library's DissonanceComms also stops
        /// sending the local voice while muted.
        /// </summary>
        public bool IsMuted { get => _muted; [MethodImpl(NoInlining)] set => _muted = value; }
    }
}

public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning,
    Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipping, Scratching
}

public class Unnamed_DeadBody : MonoBehaviour { public Rigidbody[] bodyParts = new Rigidbody[0]; }
public class Unnamed_ReverbPreset { }
public class Unnamed_PlayerSettings { public bool invertYAxis; public int lookSensitivity = 10; }

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public bool encounteredErrorDuringSave;
    public Unnamed_PlayerSettings settings = new Unnamed_PlayerSettings();
    void Awake() => Instance = this;
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;
    public float earsRingingTimer;
    public float[] playerVoicePitchTargets = { 1f, 1f, 1f, 1f };
    void Awake() => Instance = this;
    public void SetDiageticMixerSnapshot(int snapshotID, float transitionTime) { }
    public void SetPlayerPitch(float pitch, int playerObjNum)
    {
        if (playerObjNum >= 0 && playerObjNum < playerVoicePitchTargets.Length) playerVoicePitchTargets[playerObjNum] = pitch;
    }
}
