/*
 * Exercises a deployed turret's combat loop and its visuals through the scripted World harness.
 * Each test starts a session, drives the console and the player with Run commands, spawns
 * creatures, and then reads the turret record's combatStatus, shot and ammo counters and the log
 * text in Out. Tier unlocks go straight to Plugin as "tier", and Until waits for a condition
 * before the timed asserts.
 */
using PELSAZA;
using UnityEngine;
using Xunit;

public class CombatTests : World {
    Creature Spawn(string kind, float x, float y, float z) => Island.SpawnCreature(kind, new Vector3(x, y, z));
    /// <summary>
    /// Buys a kit in the console, fits the named gun, closes the console and deploys before
    /// returning the record, so callers start with a placed, armed turret.
    /// </summary>
    TurretData Deployed(string gun = "Pistol") { Start(); Run("press F2", "click BUILD TURRET", "click +", "click " + gun, "press F2"); Deploy(); return Turret(); }
    [Fact] public void ADeployedTurretAcquiresFiresAndKillsASeagull() {
        var t = Deployed(); var gull = Spawn("seagull", 0, 3, 15);
        Run("wait 1");
        // One second after the seagull appears the turret is still acquiring it and has fired
        // nothing.
        Assert.Equal("Acquiring Seagull", t.combatStatus);
        Assert.Equal(0, t.shots);
        Until(() => t.shots > 0, 2);
        // The Pistol's magazine holds 8, so one shot leaves 7.
        Assert.Equal(7, t.ammo);
        Assert.Matches("^(Firing at|Missed) Seagull$", t.combatStatus);
        Run("wait 4");
        Assert.True(gull.IsDead);
        // 12 matches the first of the Pistol's two ammo damages, 12 and 18.
        Assert.Contains("Seagull hit by Host for 12", Out.ToString());
        // With no target left, the status falls back to the Pistol's 45 m range.
        Assert.Equal("Searching within 45 m", t.combatStatus);
    }
    [Fact] public void TargetsTheNearestVisibleEligibleCreatureByTier() {
        var t = Deployed("Marksman");
        Assert.Equal("Searching within 120 m", t.combatStatus);
        Spawn("fish", 0, 1, 20); Spawn("albatross", 0, 2, 30); Run("wait .5");
        // At the base tier neither the fish nor the albatross is eligible, so the turret keeps
        // searching.
        Assert.Equal("Searching within 120 m", t.combatStatus);
        Plugin.Send("tier"); Run("wait .5");
        Assert.Equal("Acquiring Fish", t.combatStatus);
        Plugin.Send("tier"); Spawn("seagull", -30, 3, 4); Run("wait .5");
        // After the second tier unlock, the newly spawned seagull does not take the place of the
        // fish already being acquired.
        Assert.Equal("Acquiring Fish", t.combatStatus);
        Run("press F2", "click REMOVE GUN", "press F2", "wait .5");
        Assert.Equal("Empty socket - fit a gun", t.combatStatus);
    }
    [Fact] public void CreaturesBehindTerrainAreNotTargets() {
        Start(); BuyWithGun(); Run("move -10 0 0"); Run("slot 0", "look -10 0 4", "hold E 1.2");
        Spawn("seagull", -30, 3, 4); Run("wait .5");
        Assert.Equal("Targets behind terrain", Turret().combatStatus);
    }
    [Fact] public void ReloadsAnEmptyMagazine() {
        var t = Deployed(); Plugin.Send("tier"); Plugin.Send("tier"); Spawn("albatross", 0, 3, 20);
        // Two tier unlocks make the albatross a target; by the first reload, eight shots have
        // emptied the 8-round magazine.
        Until(() => t.reloads == 1); Run("wait .2");
        Assert.Equal((8, 0), (t.shots, t.ammo));
        Assert.Equal("Tracking / reloading", t.combatStatus);
        // 0.2 + 1.8 = 2 s, which is longer than the Pistol's 1.6 s reload, so firing has resumed.
        Run("wait 1.8");
        Assert.True(t.shots > 8);
        Assert.Contains("animation Reload on WeaponRig", Out.ToString());
    }
    [Fact] public void HoldsFireForAPlayerInTheLineUnlessFriendlyFireIsOn() {
        var t = Deployed(); Plugin.Send("tier"); Plugin.Send("tier"); Spawn("albatross", 0, 1.4f, 20);
        // Moving the player to z 10 puts them between the turret and the albatross at z 20, both
        // near height 1.4.
        Run("move 0 0 10", "wait 3");
        Assert.Equal("Holding fire - player in line of fire", t.combatStatus);
        Assert.Equal((0, 100), (t.shots, Me.Health));
        // Setting the flag directly skips the console confirmation; the turret then fires and the
        // player takes damage.
        t.friendlyFire = true; Run("wait 1");
        Assert.True(t.shots > 0); Assert.True(Me.Health < 100);
    }
}
public class VisualTests : World {
    [Fact] public void MountsAimsAndShowsShotsLockAndSound() {
        Start(); BuyWithGun(); Deploy();
        Assert.Contains("Mounted visual Pistol: skin=0, sight=0, barrel=0, active renderers=", Out.ToString());
        var visual = Kit().GetComponent<KitVisual>();
        Assert.NotNull(visual.socket.Find("MountedGun/WeaponRig"));
        // The gun's one shown model takes the place of the hidden empty-socket cube; the unused holder's model stays out.
        Assert.Equal(Kit().InventoryMesh.vertices.Length, visual.InventoryMesh().vertices.Length);
        // With no target the head keeps moving, turning more than 1 degree within a second.
        Quaternion idle = visual.head.localRotation; Run("wait 1"); Assert.True(Quaternion.Angle(idle, visual.head.localRotation) > 1);
        Island.SpawnCreature("seagull", new Vector3(10, 1.4f, 4)); Run("wait .5");
        var lines = Kit().GetComponentsInChildren<LineRenderer>(true);
        Assert.True(lines.Single(l => l.name == "PELSAZA target lock laser").enabled);
        Assert.Single(Out.ToString().Split('\n'), l => l.Contains("~ sound Turret target acquired"));
        // The head now points along +x toward the seagull, within 2 degrees.
        Assert.True(Vector3.Angle(visual.head.forward, Vector3.right) < 2);
        Until(() => Turret().shots > 0, 3);
        var tracer = Kit().GetComponentsInChildren<LineRenderer>(true).Single(l => l.name == "PELSAZA tracer");
        // The tracer ends exactly at the recorded shot aim point and is hidden again within 0.1 s.
        Assert.True(tracer.enabled); Assert.True(tracer.GetPosition(1) == Turret().shotAim);
        Assert.Contains("~ sound pistol_fire", Out.ToString());
        Run("wait .1"); Assert.False(tracer.enabled);
    }
    [Fact] public void TheKitsSlotShowsTheIconAndTheGunPreview() {
        Start(); Buy();
        var slot = UnityEngine.Object.FindObjectsByType<InventorySlot>()[0]; 
        var icon = slot.transform.Find("PELSAZA turret icon background").GetComponent<UnityEngine.UI.RawImage>();
        // The icon background uses a 4 by 4 texture, and the gun preview only appears once a gun
        // is fitted.
        Assert.Equal((4, 4), (icon.texture.width, icon.texture.height));
        Assert.Null(slot.transform.Find("Preview/PELSAZAInventoryGunPreview"));
        Run("press F2", "click +", "click Pistol", "press F2", "wait .1");
        Assert.False(slot.transform.Find("Preview/PELSAZAInventoryGunPreview/WeaponRig/InHand").gameObject.activeSelf);
        // Dropping the kit and putting item 3 into slot 0 removes both the icon background and the
        // preview from the reused slot.
        Run("slot 0", "drop"); Me.Inventory.AddItem(0, Island.Spawn(GameInfo.Get(3), Vector3.zero)); Run("wait .1");
        Assert.Null(slot.transform.Find("PELSAZA turret icon background"));
        Assert.Null(slot.transform.Find("Preview/PELSAZAInventoryGunPreview"));
    }
}
