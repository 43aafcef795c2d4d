using System.Linq;
using LCF.Game;
using UnityEngine;
using Xunit;
namespace LCF.Tests;
public class AugmentDebugTmp
{
    public AugmentDebugTmp() => Game.Boot();
    [Fact]
    public void Probe()
    {
        using var r = AugmentKit.Run(new Round());
        var cam = r.Me.gameplayCamera;
        cam.transform.position = r.Me.transform.position;
        var near = AugmentKit.Thing<GrabbableObject>("Loose", cam.transform.position + cam.transform.forward * 9.5f);
        near.itemProperties = r.Scrap;
        AugmentKit.Picked("fog_vision", "night_vision", "treasure_sense");
        HostLoop.Step();
        HostLoop.Step();
        var t = typeof(AugmentRules).Assembly.GetType("LCF.Game.AugmentTreasureSense");
        string F(string n) => t.GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)?.ToString() ?? "null";
        Assert.Fail($"comps={string.Join(",", cam.gameObject.GetComponents<Component>().Select(c => c.GetType().Name))} me={r.Me.transform.position} cam={cam.transform.position} near={near.transform.position} act={near.isActiveAndEnabled} target={F("_target")} player={F("_player")} drawn={GUI.Drawn.Count} scrap={r.Scrap.isScrap}");
    }
}
