/*
 * Drives the example host through console commands and a simulated keyboard to check that a turret
 * kit can be deployed, recalled and kept away from the game's own item methods. Each test gets a
 * fresh host from the World base and buys a kit. It then asserts on the plug-in's Status text, the
 * captured console output, the GUI elements on screen and the TurretData that Turret() returns.
 * The recall and guard tests deploy with Deploy, which looks at (0, 0, 4), and then move relative
 * to that spot.
 */
using System.Collections.Generic;
using PELSAZA;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class DeployTests : World {
    /// <summary>
    /// The E key is set on the keyboard mock instead of using the hold command, so the prompt can
    /// be checked half a second into the hold. StartsWith means whatever follows the prompt text in
    /// the box is not checked.
    /// </summary>
    [Fact] public void HoldingEOnTheGroundDeploysTheHeldKitOnce() {
        Start(); BuyWithGun();
        Run("slot 0", "look 0 0 4");
        Keyboard.current.eKey.isPressed = true; Host.Step(.5f);
        Assert.Contains(GUI.Screen, c => c.kind == "Box" && c.text.StartsWith("Hold E to deploy turret  "));
        Host.Step(2); Keyboard.current.eKey.isPressed = false; Host.Step(Host.Frame);
        // E stays down for 2.5 s across many frames, and Assert.Single over the output lines shows
        // the deploy was still logged exactly once.
        Assert.Single(Out.ToString().Split('\n'), l => l.Contains("Deployed #1"));
        Assert.Equal("Turret deployed and loaded.", Status);
        var t = Turret(); Item kit = Kit();
        Assert.True(t.deployed);
        // The looked-at point was (0, 0, 4), and the turret is expected .01 above it, within a .01
        // tolerance.
        Assert.True(Vector3.Distance(new Vector3(0, .01f, 4), t.position) < .01f);
        Assert.True(kit.transform.position == t.position && t.surfaceNormal == Vector3.up);
        Assert.Equal(8, t.ammo);
        // A deployed kit is held by nobody, is gone from the hands and the inventory, and has its
        // rigidbody set kinematic.
        Assert.Null(kit.SyncedHolder); Assert.Null(Me.Holding.HeldItem); Assert.False(Me.Inventory.HasItemInInventory(kit));
        Assert.True(kit.RigidbodySync.Kinematic);
    }
    [Fact] public void TheDeployButtonDeploysToo() {
        Start(); Buy();
        // F2 opens the management screen, and the button deploys at the looked-at point just as
        // holding E does.
        Run("slot 0", "look 0 0 4", "press F2", "click DEPLOY ON TARGET SURFACE");
        Assert.True(Turret().deployed);
    }
    [Fact] public void RefusesWaterSteepFacesFarPointsAndCrowdedSpots() {
        Start(); Buy(); Buy();
        // Three looked-at spots, from three standing positions, are refused with the same message,
        // and none of them deploys the turret.
        Run("move 35 0 0", "slot 0", "look 38 0 0", "hold E 1.2");
        Assert.Equal("Look at an upward-facing surface within 8 metres.", Status);
        Run("move -12 0 0", "look -15 1.6 0", "hold E 1.2");
        Assert.Equal("Look at an upward-facing surface within 8 metres.", Status);
        Run("move 0 0 0", "look 0 0 20", "hold E 1.2");
        Assert.Equal("Look at an upward-facing surface within 8 metres.", Status);
        Assert.False(Turret().deployed);
        // This request supplies its own point, 9 m out, and an upward normal, and the refusal it
        // gets is worded differently from the looked-at cases.
        Plugin.Send("deploy", 0, new Vector3(0, 0, 9), null, Vector3.up);
        Assert.Equal("Look at a supported surface within 8 metres.", Status);
        // This deploys turret 1 at (0, 0, 4) and then selects slot 1, where the second kit is.
        Run("look 0 0 4", "hold E 1.2", "slot 1");
        // Selected = 2 aims the request at turret 2. The point (.3, 0, 4.2) is about .36 m from
        // turret 1, so it counts as too close.
        Plugin.Selected = 2; Plugin.Send("deploy", 0, new Vector3(.3f, 0, 4.2f), null, Vector3.up);
        Assert.Equal("Another turret is too close to that point.", Status);
        Assert.False(Turret(2).deployed);
    }
}
public class RecallTests : World {
    [Fact] public void HoldingEOnADeployedTurretRecallsItWhileTheHeldItemStays() {
        // One upgrade level is installed before deploying, so the recall can be shown to keep
        // level 1 and the gun.
        Start(); BuyWithGun(); Run("press F2", "click INSTALL LEVEL", "press F2"); Deploy();
        // An item is placed in slot 1 and held, standing 1 m forward, so the recall has to leave
        // what is in hand untouched.
        Item rock = Island.Spawn(GameInfo.Get(3), Vector3.zero); Me.Inventory.AddItem(1, rock); Run("slot 1", "move 0 0 1", "look 0 0.5 4");
        Assert.Contains(GUI.Screen, c => c.text == "Turret #1   |   Owner: Host");
        Assert.Contains(GUI.Screen, c => c.text == "Hold E to pick up turret");
        Run("hold E 1.2");
        Assert.Equal("Turret recalled to inventory with its gun and upgrades.", Status);
        Assert.Same(rock, Me.Holding.HeldItem);
        Assert.Same(Kit(), Me.Inventory._items[0]);
        Assert.Equal((false, 1, 10), (Turret().deployed, Turret().level, Turret().weapon.ItemID));
    }
    /// <summary>
    /// After the kit is deployed, slots 0 to 5 are filled and the player moves 30 m back, about 34
    /// m from the turret at z 4. Installing a level is refused for distance, but recall at that
    /// range is refused only for lack of room.
    /// </summary>
    [Fact] public void RecallGoesToEmptyHandsOrIsRefusedAndOtherActionsNeedTwelveMetres() {
        Start(); Buy(); Deploy();
        for (byte i = 0; i < 6; i++) Me.Inventory.AddItem(i, Island.Spawn(GameInfo.Get(3), Vector3.zero));
        Run("move 0 0 -30", "press F2", "click INSTALL LEVEL");
        Assert.Equal("Move within 12 metres of the turret.", Status);
        Run("click RECALL TURRET");
        Assert.Equal("Free an inventory slot or empty your hands before recalling this turret.", Status);
        // Selecting slot 6, which is empty, empties the hands, and the recall then puts the kit
        // into them.
        Run("press F2", "slot 6", "press F2", "click RECALL TURRET");
        Assert.Equal("Turret recalled to empty hands with its gun and upgrades.", Status);
        Assert.Same(Kit(), Me.Holding.HeldItem);
    }
}
public class GuardTests : World {
    /// <summary>
    /// The game's pickup, destroy, physics, layer and save-priority methods are called directly on
    /// a deployed kit. A rock spawned 300 m away is the control, showing that the same methods
    /// still act on ordinary items.
    /// </summary>
    [Fact] public void TheGamesOwnMethodsLeaveADeployedTurretAlone() {
        Start(); Buy(); Deploy();
        Item kit = Kit(), rock = Island.Spawn(GameInfo.Get(3), new Vector3(300, 0, 0));
        Assert.False(kit.CanPickUp);
        kit.PickUp(Me, true, true); Assert.Null(kit.SyncedHolder);
        // Unity's overloaded == makes kit != null false once the object is destroyed, so this
        // checks that the destroy was ignored.
        kit.DestroyItem(); Assert.True(kit != null);
        kit.RigidbodySync.StartSimulateLocal(); kit.RigidbodySync.SetKinematic(false); Assert.True(kit.RigidbodySync.Kinematic);
        kit.UpdateLayer(); rock.UpdateLayer(); Assert.True(kit.PlayerCollision); Assert.False(rock.PlayerCollision);
        Assert.Equal(0, SaveManager.GetWorldItemSavePriority(kit)); Assert.True(SaveManager.GetWorldItemSavePriority(rock) > 0);
        // This walks about 300 m from both the rock and the kit and waits 6 s, after which only
        // the rock has been removed.
        Run("move 0 0 -300", "wait 6");
        Assert.True(kit != null); Assert.True(rock == null);
        Assert.True(Turret().deployed);
    }
    [Fact] public void TheGamesPickupRespectsOwnerAndDeploymentAndKeepsTheHeldItem() {
        Start(); Buy(); Item rock = Island.Spawn(GameInfo.Get(3), Vector3.zero);
        Run("slot 0", "drop"); Item kit = Kit();
        // Owner 7 is not Me, so the pickup is refused. On the next line the owner matches but the
        // turret is marked deployed, which is refused too.
        Turret().owner = 7; kit.PickUp(Me, false, false); Assert.Null(kit.SyncedHolder);
        Turret().owner = Me.SteamID; Turret().deployed = true; kit.PickUp(Me, false, false); Assert.Null(kit.SyncedHolder);
        // With both conditions cleared and the kit in slot 1 beside the rock in slot 0, the pickup
        // leaves the rock in hand and the kit in its slot.
        Turret().deployed = false; Me.Inventory.AddItem(0, rock); Me.Inventory.AddItem(1, kit);
        kit.PickUp(Me, false, false);
        Assert.Same(rock, Me.Holding.HeldItem); Assert.Same(kit, Me.Inventory._items[1]); Assert.True(kit.IsInInventory);
    }
    [Fact] public void TappingEWhileHoldingAKitDoesNotPickUpOtherItems() {
        Start(); Buy(); Item rock = Island.Spawn(GameInfo.Get(3), new Vector3(0, 0, 1.5f));
        // While the kit in slot 0 is selected, tapping E at the rock must not grab it. With slot 3
        // selected, the same tap does.
        Run("look 0 0.1 1.5", "slot 0", "press E");
        Assert.Null(rock.SyncedHolder);
        Run("slot 3", "press E");
        Assert.Same(Me, rock.SyncedHolder);
    }
}
