// Stand-in for the host game's ship, furniture, cruiser and door classes: plain state for the plug-in's code; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class UnlockableItem { public string unlockableName = ""; public bool inStorage; }
public class Unnamed_UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }
public class Unnamed_ShipLights : MonoBehaviour { public bool areLightsOn = true; public Animator shipLightsAnimator; }

public class PlaceableShipObject : MonoBehaviour
{
    public GameObject parentObject;
    public Collider placeObjectCollider;
    public int unlockableID;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    void Awake() => Instance = this;

    // Moves the furniture's root to the given world position and rotation (Euler angles).
    [MethodImpl(NoInlining)]
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        if (placeableObject == null || placeableObject.parentObject == null) return;
        placeableObject.parentObject.transform.position = placementPosition;
        placeableObject.parentObject.transform.eulerAngles = placementRotation;
    }
    [MethodImpl(NoInlining)] public void ResetShipObjectToDefaultPosition(PlaceableShipObject placeableObject) { }
}

public class HangarShipDoor : NetworkBehaviour
{
    public float doorPower = 1f;
    public bool buttonsEnabled = true;
    public void SetDoorButtonsEnabled(bool doorButtonsEnabled) => buttonsEnabled = doorButtonsEnabled;
}

public class AnimatedObjectTrigger : NetworkBehaviour { public string animationString = ""; public bool boolValue; public Animator triggerAnimator; }

public class DoorLock : NetworkBehaviour
{
    public bool isLocked, isPickingLock;
    public void UnlockDoorSyncWithServer() { isLocked = false; isPickingLock = false; }
}

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding, gotExitPoint;
    public Transform exitPoint;
    public EntranceTeleport exitScript;
    // Moves the local player to the exit point this entrance leads to.
    [MethodImpl(NoInlining)]
    public void TeleportPlayer()
    {
        var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (p != null && exitPoint != null) p.transform.position = exitPoint.position;
    }
}

public class BuyableVehicle { public GameObject vehiclePrefab; }

// The cruiser: only the state the plug-in reads by name (the magnet and the ignition).
public class VehicleController : NetworkBehaviour
{
    public bool carDestroyed, magnetedToShip, ignitionStarted;
    public void StartMagneting() => magnetedToShip = true;
    public void SetIgnition(bool started) => ignitionStarted = started;
    public void StartIgnitionServerRpc(int driverId) { }
}
