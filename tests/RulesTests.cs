/*
 * Unit checks of the static Rules helpers plus Gun and Codec, without starting a host. Each
 * assertion pins one value for pricing, stats, targeting, name cleaning or serialisation,
 * including what happens at the edges of each input range.
 */
using System.Collections.Generic;
using PELSAZA;
using Xunit;

public class RulesTests {
    [Fact] public void TurretPriceDoublesPerOwnedTurretUpToSevenDoublings() {
        // Negative counts price like 0. Each owned turret doubles 5000, so 1 gives 10000 and 3
        // gives 40000, and counts of 7 or more stay at 5000 × 2^7 = 640000.
        Assert.Equal(new[] { 5000, 5000, 10000, 40000, 640000, 640000 }, new[] { -1, 0, 1, 3, 7, 9 }.Select(Rules.TurretPrice));
    }
    [Fact] public void UpgradeAndTierPricesAndWhatTheyAddUpTo() {
        // Levels 0, 2 and 9 cost 1500, 4500 and 15000, while the out-of-range levels -1 and 10
        // cost 0.
        Assert.Equal(new[] { 0, 1500, 4500, 15000, 0 }, new[] { -1, 0, 2, 9, 10 }.Select(Rules.UpgradePrice));
        Assert.Equal(new[] { 20000, 100000, 0 }, new[] { 0, 1, 2 }.Select(Rules.TierPrice));
        Assert.Equal(9000, Rules.UpgradeInvestment(3));
        // Investment for 15 levels equals that for 10, so levels past ten add nothing.
        Assert.Equal(Rules.UpgradeInvestment(10), Rules.UpgradeInvestment(15));
        // Tier 2 investment is 20000 + 100000, and a negative tier is 0.
        Assert.Equal(new[] { 0, 20000, 120000 }, new[] { -1, 1, 2 }.Select(Rules.TierInvestment));
    }
    [Fact] public void ResaleIsHalfOfKitUpgradesAndTiersWithTheKitNeverBelowItsPrice() {
        // 14750 is half of the 5000 kit, two upgrade levels and tier 1 taken together.
        Assert.Equal(14750, Rules.ResaleValue(5000, 2, 1));
        // A kit that cost 100 resells as though it cost 5000.
        Assert.Equal(Rules.ResaleValue(5000, 0, 0), Rules.ResaleValue(100, 0, 0));
        // (10000 + 120000) / 2 = 65000, so the kit counts at its paid price here.
        Assert.Equal(5000 + 60000, Rules.ResaleValue(10000, 0, 2));
    }
    [Fact] public void LevelsGrowDamageRangeReloadAndFireRateAndStopAtTen() {
        // Damage is 26 for base 10 at level 10, the same above level 10, at least 1 from base 0,
        // and base 10 for a negative level.
        Assert.Equal(26, Rules.Damage(10, 10));
        Assert.Equal(Rules.Damage(10, 10), Rules.Damage(10, 25));
        Assert.Equal(1, Rules.Damage(0, 0));
        Assert.Equal(10, Rules.Damage(10, -3));
        Assert.Equal(120f * 1.6289f, Rules.Radius(GunClass.Sniper, 10), 2);
        // Reload time has a floor of .01 s, and at level 1 a 1.1 s reload becomes 1 s.
        Assert.Equal(.01f, Rules.ReloadSeconds(0, 0), 4);
        Assert.Equal(1f, Rules.ReloadSeconds(1.1f, 1), 4);
        Assert.Equal(Rules.Interval(GunClass.SMG, 0) / 1.1f, Rules.Interval(GunClass.SMG, 1), 4);
        // Accuracy rises from .85 at level 0 to 1 at level 10 and stays at 1 beyond.
        Assert.Equal(new[] { .85f, 1f, 1f }, new[] { 0, 10, 20 }.Select(Rules.Accuracy).Select(a => MathF.Round(a, 4)));
        Assert.Equal(.3f, Rules.AccuracyCone(10), 4);
    }
    [Fact] public void TargetsByTier() {
        // The five flags are passed in a fixed order. Each line shows a target kind that a tier
        // takes or refuses, with albatross passed by name.
        Assert.True(Rules.Eligible(0, true, false, false, false, false));
        Assert.False(Rules.Eligible(0, false, true, false, false, false));
        Assert.True(Rules.Eligible(1, false, true, false, false, false));
        Assert.False(Rules.Eligible(1, false, true, true, false, false));
        Assert.False(Rules.Eligible(1, false, false, true, false, false, albatross: true));
        Assert.True(Rules.Eligible(2, false, false, true, false, false, albatross: true));
        Assert.False(Rules.Eligible(2, true, false, false, true, false));
        Assert.False(Rules.Eligible(2, true, false, false, false, true));
        Assert.False(Rules.Eligible(2, false, false, false, false, false));
    }
    [Theory]
    [InlineData("AWP Shotgun", GunClass.Sniper)] [InlineData("Blunderbuss", GunClass.Shotgun)] [InlineData("MP5 Pistol", GunClass.SMG)]
    [InlineData("Desert Eagle", GunClass.Pistol)] [InlineData("Marksman Rifle", GunClass.Rifle)]
    public void ClassifiesGunsByNameInOrder(string name, GunClass kind) => Assert.Equal(kind, Rules.Classify(name));
    [Fact] public void CleanNameDropsTagsAndControlsAndKeeps32() {
        Assert.Equal("", Rules.CleanName(null));
        // Angle brackets, the bell control character and the surrounding spaces are removed, and
        // the letter inside the tag survives.
        Assert.Equal("bAlpha", Rules.CleanName("  <b>Al\u0007pha  "));
        Assert.Equal(new string('x', 32), Rules.CleanName(new string('x', 40)));
    }
    [Fact] public void SurfacesAndManagementRangeRejectNonFiniteValues() {
        Assert.True(Rules.SurfaceAllowed(.02f)); Assert.False(Rules.SurfaceAllowed(.019f)); Assert.False(Rules.SurfaceAllowed(float.NaN));
        Assert.True(Rules.InManagementRange(12)); Assert.False(Rules.InManagementRange(12.01f)); Assert.False(Rules.InManagementRange(float.PositiveInfinity));
        Assert.True(Rules.CanRecall(false, true)); Assert.False(Rules.CanRecall(false, false));
    }
    [Fact] public void GunDamageAndMagazineFollowTheSavedAmmoAndMagazine() {
        var gun = new Gun { damage = 5, ammoDamages = new[] { 7, 9 }, magazine = 8, extendedMagazine = 12 };
        // Ammo type 1 picks ammoDamages[1] = 9, the out-of-range type 2 falls back to damage 5,
        // and no saved item uses ammoDamages[0] = 7.
        Assert.Equal(9, gun.Damage(new SavedItem { AmmoType = 1 }));
        Assert.Equal(5, gun.Damage(new SavedItem { AmmoType = 2 }));
        Assert.Equal(7, gun.Damage(null));
        Assert.Equal(12, gun.Magazine(new SavedItem { ExtendedMag = true }));
        Assert.Equal(8, gun.Magazine(null));
    }
    [Fact] public void CodecKeepsPublicFieldsOnly() {
        var save = new SaveData { nextSerial = 4 };
        save.worlds.Add(new WorldData { name = "Isle", retired = { 2 } });
        save.worlds[0].turrets.Add(new TurretData { serial = 3, level = 2, owner = 42, customName = "Gate", position = new UnityEngine.Vector3(1, 2, 3), nextShot = 9, reloading = true, weapon = new SavedItem { Exists = true, ItemID = 10, Sight = 1, LaserSight = true } });
        string json = Codec.ToJson(save);
        Assert.DoesNotContain("nextShot", json); Assert.DoesNotContain("DisplayName", json); Assert.DoesNotContain("BaseRotation", json);
        var back = Codec.FromJson<SaveData>(json);
        var t = back.worlds[0].turrets[0];
        Assert.Equal((4, "Isle", 2, 3, 2, 42UL, "Gate", 2f), (back.nextSerial, back.worlds[0].name, back.worlds[0].retired[0], t.serial, t.level, t.owner, t.customName, t.position.y));
        // nextShot and reloading are left out of the JSON, so they come back at their defaults.
        Assert.Equal((10, 1, true, 0f, false), (t.weapon.ItemID, t.weapon.Sight, t.weapon.LaserSight, t.nextShot, t.reloading));
    }
}
