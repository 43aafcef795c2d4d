// Stand-in for the host game's item classes: plain state for the plug-in's code; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class Item : ScriptableObject
{
    public string itemName = "";
    public bool isScrap, itemIsTrigger, requiresBattery, syncUseFunction, twoHanded;
    public float batteryUsage, weight = 1f;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

public class Unnamed_ItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class Battery
{
    public float charge = 1f;
    public bool empty;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public int scrapValue;
    public bool hasHitGround, isBeingUsed, isHeld, isHeldByEnemy, isInElevator, isInFactory, isInShipRoom, isPocketed, itemUsedUp, reachedFloorTarget;
    public float fallTime;
    public Vector3 startFallingPosition, targetFloorPosition;

    [MethodImpl(NoInlining)] public virtual void Update() { }
    [MethodImpl(NoInlining)] public void GrabItemOnClient() => isHeld = true;
    public virtual void ItemActivate(bool used, bool buttonDown) => isBeingUsed = used;
    public virtual void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
    public void ActivateItemRpc(bool onOff, bool buttonDown) => ItemActivate(onOff, buttonDown);
}

public class Shovel : GrabbableObject { }
public class JetpackItem : GrabbableObject { public bool jetpackActivated; public PlayerControllerB previousPlayerHeldBy; }
public class KeyItem : GrabbableObject { }
public class LockPicker : GrabbableObject { }
public class StunGrenadeItem : GrabbableObject { }
public class TetraChemicalItem : GrabbableObject { }
public class ExtensionLadderItem : GrabbableObject { }
public class RagdollGrabbableObject : GrabbableObject { public int bodyID; }
public class FlashlightItem : GrabbableObject { public int flashlightTypeID; }
public class BoomboxItem : GrabbableObject { public AudioClip[] musicAudios = new AudioClip[0]; }
public class RadarBoosterItem : GrabbableObject { public AudioClip turnOnSFX; }

public class GiftBoxItem : GrabbableObject
{
    /// <summary>
    /// An empty body here; in the game this RPC opens the box on each client.
    /// </summary>
    [MethodImpl(NoInlining)] public void OpenGiftBoxClientRpc(NetworkObjectReference netObjectRef, int presentValue) { }
}

public class ItemDropship : NetworkBehaviour
{
    public bool deliveringOrder, shipDoorsOpened, shipLanded;
    public Animator shipAnimator;
    /// <summary>
    /// These only set a flag, locally, here; in the game they are network RPCs run on every client.
    /// </summary>
    public void LandShipClientRpc() => shipLanded = true;
    public void OpenShipClientRpc() => shipDoorsOpened = true;
    public void DeliverVehicleClientRpc() => deliveringOrder = true;
    public void UntetherVehicleClientRpc() { }
}
