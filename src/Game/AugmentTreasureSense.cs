/*
 * Shows a label with an arrow and distance to the closest loose scrap within 25 units while
 * treasure_sense is selected. Tick attaches an overlay component to the player's gameplay camera
 * and rescans all grabbable objects at most every half second, keeping the nearest match. The
 * overlay's OnGUI calls Draw, which rechecks the target and draws a box clamped to the screen.
 * Restore destroys the overlay and clears the cached player, camera and target.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace LCF.Game;

/// <summary>Highlights the nearest loose scrap while Treasure Sense is mounted.</summary>
internal static class AugmentTreasureSense
{
    const float Range=25;
    static PlayerControllerB _player;
    static Camera _camera;
    static GrabbableObject _target;
    static AugmentSenseOverlay _overlay;
    static GUIStyle _style;
    static float _nextSearch;

    internal static void Tick(PlayerControllerB player)
    {
        if(!AugmentRules.Has("treasure_sense")||player.gameplayCamera==null)
        {
            Restore();return;
        }
        // A change of player or camera drops the old overlay so it is added again on the new
        // camera.
        if(_player!=player||_camera!=player.gameplayCamera)Restore();
        _player=player;_camera=player.gameplayCamera;
        if(_overlay==null)_overlay=_camera.gameObject.AddComponent<AugmentSenseOverlay>();
        if(Time.realtimeSinceStartup<_nextSearch)return;
        _nextSearch=Time.realtimeSinceStartup+0.5f;
        _target=null;
        // Starting at range squared keeps farther items out; an equal distance replaces the
        // earlier item.
        float best=Range*Range;
        foreach(var item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if(!LooseScrap(item))continue;
            var distance=(item.transform.position-player.transform.position).sqrMagnitude;
            if(distance>best)continue;
            best=distance;_target=item;
        }
    }

    /// <summary>
    /// Scrap counts as loose only when active, not pocketed and held by no player or enemy.
    /// </summary>
    static bool LooseScrap(GrabbableObject item)
        =>item!=null&&item.isActiveAndEnabled&&item.itemProperties!=null&&item.itemProperties.isScrap&&
            !item.isHeld&&!item.isHeldByEnemy&&!item.isPocketed&&item.playerHeldBy==null;

    internal static void Draw()
    {
        if(!AugmentRules.Personal(_player)||!AugmentRules.Has("treasure_sense")||_camera==null||
            !LooseScrap(_target))return;
        float distance=Vector3.Distance(_player.transform.position,_target.transform.position);
        if(distance>Range)return;
        var screen=_camera.WorldToViewportPoint(_target.transform.position);
        screen.x*=Screen.width;screen.y*=Screen.height;
        var direction=_camera.transform.InverseTransformPoint(_target.transform.position);
        // The larger camera-local axis picks left/right over ahead/behind.
        string arrow=Mathf.Abs(direction.x)>Mathf.Abs(direction.z)?
            (direction.x<0?"← ":"→ "):(direction.z<0?"↓ ":"↑ ");
        // Behind the camera the x position is mirrored and the label is pinned near the bottom
        // edge after the y flip.
        if(screen.z<0){screen.x=Screen.width-screen.x;screen.y=16;}
        if(_style==null)
        {
            _style=new GUIStyle(GUI.skin.box){fontSize=18,alignment=TextAnchor.MiddleCenter};
            _style.normal.textColor=new Color(1,0.87f,0.38f);
        }
        // The 112 by 28 box is centred on the point, GUI y is flipped from viewport y, and both
        // are clamped to a 16-pixel margin.
        float x=Mathf.Clamp(screen.x-56,16,Screen.width-128);
        float y=Mathf.Clamp(Screen.height-screen.y-14,16,Screen.height-44);
        GUI.Box(new Rect(x,y,112,28),arrow+Mathf.CeilToInt(distance)+" m",_style);
    }

    internal static void Restore()
    {
        if(_overlay!=null){_overlay.enabled=false;UnityEngine.Object.Destroy(_overlay);}
        _overlay=null;_player=null;_camera=null;_target=null;_nextSearch=0;
    }
}

internal sealed class AugmentSenseOverlay:MonoBehaviour
{
    void OnGUI()=>AugmentTreasureSense.Draw();
}
