/*
 * Covers the turret mod's startup and its console from the player's side: loading and patching,
 * refusing purchases over an unreadable save, registering the kit item and its network collection,
 * cataloguing the base-game guns, and the F2 console's capture of input. The purchase tests trace
 * money through MoneyManager across kit, gun, upgrade, tier and sale prices. They check the Status
 * line, the Screen text, the inventory and the turret records in Plugin.Current. Plugin.Send
 * issues commands directly when a button is disabled or absent.
 */
using System.Collections.Generic;
using System.IO;
using FishNet;
using FishNet.Managing.Object;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests : World {
    [Fact] public void LoadsPatchesAndReportsItself() {
        Start();
        Assert.Contains("TURRET MOD 0.1.23 loaded.", Out.ToString());
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Item), "GetName")).Prefixes);
    }
    /// <summary>
    /// Both text that is not JSON and a well-formed document with an unexpected version count as
    /// unreadable.
    /// </summary>
    [Theory] [InlineData("{ not json")] [InlineData("{\"version\":2}")]
    public void AnUnreadableSaveDisablesPurchasesAndIsLeftAsItWas(string text) {
        Directory.CreateDirectory(Path.Combine(Dir, "config")); string file = Path.Combine(Dir, "config", "PELSAZA-worlds.json"); File.WriteAllText(file, text);
        Start();
        Assert.Contains("> Turret Mod save could not be read. Purchases disabled to protect it.", Run("press F2", "screen"));
        Run("click BUILD TURRET", "wait 11", "press F2");
        Assert.StartsWith("Turret Mod is not ready.", Status);
        Assert.Empty(Me.Inventory._items);
        // The save keeps its exact text, so the mod neither rewrites nor clears it.
        Assert.Equal(text, File.ReadAllText(file));
    }
}
public class KitTests : World {
    [Fact] public void RegistersTheKitFromTheLowestPlainItem() {
        Start();
        Assert.Contains("Inventory kit registered using Rock; dedicated network collection 42420.", Out.ToString());
        // The kit is stored under id 250 in both GameInfo tables and is also found by name, the
        // same prefab object each time.
        foreach (var table in new[] { "_idToSpawnable", "_allItems" }) Assert.Same(PELSAZA.Kit.Prefab, ((Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), table).GetValue(null))[250]);
        Assert.Same(PELSAZA.Kit.Prefab, GameInfo.Get("aascturretkit"));
        var kit = PELSAZA.Kit.Prefab.transform;
        // The prefab is a plain Item, not a subclass.
        Assert.Equal(typeof(Item), PELSAZA.Kit.Prefab.GetType());
        Assert.NotNull(kit.Find("PELSAZABase")); Assert.NotNull(kit.Find("PELSAZAHead/PELSAZAGunAimPivot/WeaponSocket")); Assert.NotNull(kit.Find("PELSAZABodyCollider"));
        // The base renderer is 0.99 units tall, compared to three decimals.
        Assert.Equal(.99f, kit.Find("PELSAZABase").GetComponent<Renderer>().bounds.size.y, 3);
        var collection = InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(42420, false);
        // The kit's NetworkObject is the first object of collection 42420.
        Assert.Same(PELSAZA.Kit.Prefab.GetComponent<FishNet.Object.NetworkObject>(), collection.GetObject(0));
    }
    [Fact] public void CatalogsTheGamesWeaponsAsGuns() {
        Start();
        string log = Out.ToString();
        Assert.Contains("Gun Pistol: Pistol, range=45, magazine=8, reload=1.6", log);
        // The Scattergun has no reload animation, so its 3 s reload comes from fallback timing.
        Assert.Contains("Missing reload animation for Scattergun; using fallback timing.", log);
        Assert.Contains("Gun Scattergun: Shotgun, range=25, magazine=4, reload=3", log);
        Assert.Contains("Gun Marksman Rifle: Sniper", log);
        Assert.Contains("Loaded 3 socketable base-game guns.", log);
        var scattergun = Plugin.Guns.Single(g => g.name == "Scattergun");
        // Prices differ per gun: 2,500 for the Scattergun and 900 for the Pistol.
        Assert.Equal((48, 2500), (scattergun.damage, scattergun.price));
        Assert.Equal(new[] { 12, 18 }, Plugin.Guns.Single(g => g.name == "Pistol").ammoDamages);
        Assert.Equal(900, Plugin.Guns.Single(g => g.name == "Pistol").price);
    }
}
public class ConsoleTests : World {
    [Fact] public void F2OpensTheConsoleAndBlocksInputUntilClosed() {
        Start();
        Assert.Contains("[Button] BUILD TURRET  //  $5,000", Run("look 0 0 10", "press F2", "screen"));
        Assert.True(Me.BlockInputs);
        Vector3 forward = Me.CamObject.forward;
        Run("look 10 1.6 0");
        // While the console is open, look commands do not turn the camera, and the cursor is
        // unlocked.
        Assert.Equal(forward, Me.CamObject.forward);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Run("press F2"); Assert.False(Plugin.Open); Assert.False(Me.BlockInputs);
        // After closing, the same look turns the camera to +x.
        Run("look 10 1.6 0"); Assert.True(Me.CamObject.forward == Vector3.right);
        // Escape closes the console without pausing the game.
        Run("press F2", "press Escape"); Assert.False(Plugin.Open); Assert.False(PauseManager.IsPaused);
        Run("press F2", "click X"); Assert.False(Plugin.Open);
        Assert.DoesNotContain("TURRET CONTROL CENTER", Screen);
    }
}
public class PurchaseTests : World {
    [Fact] public void BuysDoublingKitsIntoFreeSlotsWithTheGamesMoney() {
        Start("--money", "40000");
        // Kit prices double, 5,000 then 10,000 then 20,000, so three kits take 35,000 of the
        // 40,000.
        Assert.Contains("> Turret kit purchased for $5,000 and added to your inventory.", Run("press F2", "click BUILD TURRET", "screen"));
        Assert.Equal(35000, MoneyManager.Money);
        Assert.Contains("slot 0*: Turret #1", Run("inventory"));
        Run("click BUILD TURRET", "click BUILD TURRET");
        Assert.Equal(5000, MoneyManager.Money);
        Assert.Contains("slot 2 : Turret #3", Run("inventory"));
        Assert.Equal(new[] { 5000, 10000, 20000 }, Plugin.Current.Select(t => t.purchasePrice));
    }
    [Fact] public void RefusesAPurchaseWithoutSlotMoneyOrRoom() {
        Start("--money", "25000");
        Run("press F2", "click BUILD TURRET", "click BUILD TURRET");
        Run("click BUILD TURRET");
        // 25,000 - 5,000 - 10,000 leaves 10,000, which is short of the third kit's 20,000.
        Assert.Equal("Not enough money. Your next empty turret costs $20,000.", Status);
        Assert.Equal((10000, 2), (MoneyManager.Money, Plugin.Current.Count));
        MoneyManager.AddMoney(10_000_000 - MoneyManager.Money, null);
        // Filling slots 2 to 5 with item 3 next to the two kits leaves no free slot.
        for (byte i = 2; i < 6; i++) Me.Inventory.AddItem(i, Island.Spawn(GameInfo.Get(3), Vector3.zero));
        Run("click BUILD TURRET");
        Assert.Equal("Free an inventory slot first.", Status);
        // Six extra records owned by the player bring the count to 8, the per-player limit;
        // freeing slot 5 then leaves the limit as the only obstacle.
        for (int i = 3; i <= 8; i++) Plugin.Current.Add(new PELSAZA.TurretData { serial = 100 + i, owner = Me.SteamID });
        Me.Inventory.RemoveItem(Me.Inventory._items[5]);
        Plugin.Send("buykit");
        Assert.Equal("Turret limit reached (8 per player, 32 per world).", Status);
        // None of the refused purchases charged anything.
        Assert.Equal(10_000_000, MoneyManager.Money);
    }
    [Fact] public void BuysReplacesAndRemovesTheGun() {
        Start("--money", "13000");
        Run("press F2", "click BUILD TURRET", "click +", "click Pistol");
        Assert.Equal("Pistol purchased and equipped. The previous turret gun was replaced.", Status);
        // 13,000 - 5,000 for the kit leaves 8,000, minus 900 for the Pistol.
        Assert.Equal(8000 - 900, MoneyManager.Money);
        Assert.Equal((10, 8), (Turret().weapon.ItemID, Turret().ammo));
        // The fitted gun's button is disabled, so picking it again costs nothing.
        Assert.Contains("[Button, disabled] Pistol  •  45 m  •  EQUIPPED — no charge", Run("click Pistol", "screen"));
        Run("click Scattergun");
        // The Scattergun costs its full 2,500 with nothing back for the Pistol, leaving 4,600.
        Assert.Equal((11, 4, 8000 - 900 - 2500), (Turret().weapon.ItemID, Turret().ammo, MoneyManager.Money));
        Run("click REMOVE GUN");
        Assert.Equal("Gun removed from the turret.", Status);
        Assert.Null(Turret().weapon);
        Run("click +", "click Marksman");
        // 4,600 is not enough for the Marksman, and the socket stays empty.
        Assert.Equal("Not enough money for that weapon.", Status);
        Assert.Null(Turret().weapon);
    }
    [Fact] public void UpgradesToTenThenUnlocksFishAndBosses() {
        Start("--money", "200000");
        Run("press F2", "click BUILD TURRET");
        // Level 1 costs 1,500, and the ten levels together cost 82,500.
        Assert.Contains("[Button] INSTALL LEVEL 1  //  $1,500", Screen);
        for (int i = 0; i < 10; i++) Run("click INSTALL LEVEL");
        Assert.Contains("[Button, disabled] MAXIMUM LEVEL INSTALLED", Screen);
        Assert.Equal(200000 - 5000 - 82500, MoneyManager.Money);
        Run("click UNLOCK FISH TARGETING  //  $20,000");
        Assert.Equal("Fish targeting unlocked; seagulls remain enabled.", Status);
        Run("click UNLOCK BOSS TARGETING  //  $100,000");
        Assert.Equal("Not enough money for this targeting tier.", Status);
        // 200,000 - 5,000 - 82,500 - 20,000 = 92,500, which is 7,500 short of the 100,000 boss
        // tier; adding 7,500 leaves exactly 0.
        Assert.Equal((1, 92500), (Turret().tier, MoneyManager.Money));
        MoneyManager.AddMoney(7500, null);
        Run("click UNLOCK BOSS TARGETING");
        Assert.Equal((2, 0), (Turret().tier, MoneyManager.Money));
        Assert.Contains("[Button, disabled] ALL TARGETING TIERS ONLINE", Screen);
    }
    [Fact] public void UpgradeRefusedWhenShort() {
        Start("--money", "6000");
        Run("press F2", "click BUILD TURRET", "click INSTALL LEVEL 1");
        Assert.Equal("Not enough money for this upgrade.", Status);
        // 6,000 - 5,000 leaves 1,000, below the 1,500 for level 1, so the level and the money are
        // unchanged.
        Assert.Equal((0, 1000), (Turret().level, MoneyManager.Money));
    }
    [Fact] public void RenamesWithACleanName() {
        Start();
        Run("press F2", "click BUILD TURRET", "type <i>North\tGate</i> turret with a very long name", "click RENAME");
        Assert.Equal("Turret name saved.", Status);
        // The angle brackets and the tab are stripped, and the result is 26 characters long,
        // dropping the rest of the long name.
        Assert.Equal("iNorthGate/i turret with a", Turret().customName);
        Assert.Contains("[Button] iNorthGate/i turret with a / PORTABLE", Screen);
        Assert.Contains("slot 0*: iNorthGate/i turret with a", Run("inventory"));
    }
    [Fact] public void FriendlyFireNeedsConfirmationOnlyToTurnOn() {
        Start();
        Run("press F2", "click BUILD TURRET", "click FRIENDLY-FIRE SAFETY");
        // Turning friendly fire on asks for confirmation, and cancelling leaves it off.
        Assert.Contains("[Label] Enable friendly fire, are you sure?", Screen);
        Run("click CANCEL"); Assert.False(Turret().friendlyFire);
        Run("click FRIENDLY-FIRE SAFETY", "click CONFIRM");
        Assert.Equal(("Friendly fire enabled.", true), (Status, Turret().friendlyFire));
        // The toggle is labelled as the safety, so it shows unchecked while friendly fire is on.
        Assert.Contains("[Toggle] [ ] FRIENDLY-FIRE SAFETY", Screen);
        // Turning friendly fire off takes one click, with no confirmation.
        Run("click FRIENDLY-FIRE SAFETY");
        Assert.Equal(("Friendly fire disabled.", false), (Status, Turret().friendlyFire));
    }
    [Fact] public void SellsAnEmptyTurretForHalfAndRetiresIt() {
        Start("--money", "30000");
        Run("press F2", "click BUILD TURRET", "click INSTALL LEVEL", "click +", "click Pistol");
        // Selling is blocked while a gun is fitted, both on the button and through the sell
        // command.
        Assert.Contains("[Button, disabled] REMOVE GUN BEFORE DECOMMISSION", Screen);
        Plugin.Send("sell");
        Assert.Equal("Remove the gun before selling the turret.", Status);
        // 3,250 is half of the 5,000 kit plus the 1,500 level.
        Run("click REMOVE GUN", "click SELL TURRET  //  $3,250");
        Assert.Contains("[Label] Sell this empty turret for $3,250?", Screen);
        Item kit = Kit();
        Run("click CONFIRM");
        Assert.StartsWith("Turret sold for $3,250", Status);
        // 30,000 - 5,000 - 1,500 - 900 + 3,250 = 25,850.
        Assert.Equal(30000 - 5000 - 1500 - 900 + 3250, MoneyManager.Money);
        Assert.Empty(Plugin.Current);
        Assert.True(kit == null);
        Assert.DoesNotContain(Me.Inventory._items.Values, i => i != null);
        // Selling destroys the kit item, empties the inventory and records serial 1 as retired in
        // the world save.
        Assert.Contains("\"retired\": [\n        1\n      ]", File.ReadAllText(Path.Combine(Dir, "config", "PELSAZA-worlds.json")).Replace("\r", ""));
    }
}
