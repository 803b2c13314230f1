/*
 * Checks the break-off zone's sprint boost. A player body staying in the zone's trigger gets its
 * stored sprint multiplier scaled by the zone's multiplier. The boost fades back to the stored
 * value over BoostDuration, after which the zone is no longer active. Leaving the trigger restores
 * the stored value at once.
 */
using UnityEngine;
using Xunit;

public class BreakOffTests : EngineTest
{
    [Fact]
    public void BoostFadesFromMultiplierToOneAndLeavingResetsIt()
    {
        Player player = null;
        BreakOff zone = null;
        EngineHost.Build(() =>
        {
            player = EquipmentScene.Player(new GameObject("Player"));
            zone = new GameObject("BreakOff").AddComponent<BreakOff>();
            zone.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            zone.LayerMask = LayerMask.GetMask("Player");
            zone.BreakOffMultiplier = 2f;
            zone.BoostDuration = 1f;
        });
        EngineHost.Step();
        var mover = player.Mover;
        // The baseline the boost scales: with BreakOffMultiplier 2 the boosted value is 1.5 × 2 =
        // 3.
        mover.Set("storedSprintMultiplier", 1.5f);
        var body = player.Data.rootCollider.GetComponent<Collider>();

        // The root collider sits on the Player layer, which is the zone's LayerMask, so the
        // trigger accepts this body.
        zone.gameObject.SendMessage("OnTriggerStay", body);
        zone.Apply();
        Assert.Equal(3f, mover.Get<float>("sprintMultiplier"), 2);
        EngineHost.Run(0.5f);
        // Halfway through the one-second fade. The range brackets 2.25, the midpoint between 3 and
        // the stored 1.5.
        Assert.InRange(mover.Get<float>("sprintMultiplier"), 2.2f, 2.3f);
        EngineHost.Run(0.6f);
        // After 1.1 s in all, the one-second BoostDuration has passed, so the value is back at the
        // stored 1.5.
        Assert.Equal(1.5f, mover.Get<float>("sprintMultiplier"), 3);
        Assert.False(zone.Active);

        zone.Apply();
        EngineHost.Run(0.2f);
        // Exiting 0.2 s into a new boost drops the value straight to 1.5 instead of letting it
        // fade.
        zone.gameObject.SendMessage("OnTriggerExit", body);
        Assert.Equal(1.5f, mover.Get<float>("sprintMultiplier"), 3);
        EngineHost.Run(1f);
        Assert.Equal(1.5f, mover.Get<float>("sprintMultiplier"), 3);
    }
}
