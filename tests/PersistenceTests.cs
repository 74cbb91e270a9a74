/*
 * Restarts the example host on the same folder to check that turret records survive in the worlds
 * JSON file, are kept separate per world name, and are reconciled by a startup audit. One test
 * edits the saved file between runs so that one kit has no record and another has a retired
 * serial. Another quits with a deployed turret and checks how the audit treats its record after
 * the restart.
 */
using System.IO;
using PELSAZA;
using UnityEngine;
using Xunit;

public class PersistenceTests : World {
    string SaveFile => Path.Combine(Dir, "config", "PELSAZA-worlds.json");
    [Fact] public void TurretsComeBackAfterARestartOfTheSameWorld() {
        // A renamed, upgraded, deployed turret with a gun is saved in world North. Waiting 11 s
        // leaves a .bak copy and no .tmp file behind.
        Start("--world", "North"); BuyWithGun(); Run("press F2", "click INSTALL LEVEL", "type Gate", "click RENAME", "press F2"); Deploy();
        Run("save", "wait 11");
        Assert.True(File.Exists(SaveFile + ".bak")); Assert.False(File.Exists(SaveFile + ".tmp"));
        Assert.Contains("\n  \"worlds\": [", File.ReadAllText(SaveFile).Replace("\r", ""));
        Restart("--world", "North");
        var t = Turret();
        Assert.Equal(("Gate", 1, 10, true, Me.SteamID, "Host"), (t.customName, t.level, t.weapon.ItemID, t.deployed, t.owner, t.ownerName));
        Assert.True(Vector3.Distance(new Vector3(0, .01f, 4), t.position) < .01f);
        Run("wait 6");
        Assert.Contains("Startup audit: 1 existing turret records; 0 missing records", Out.ToString());
        Assert.True(Kit().transform.position == t.position);
        // A different world name starts with no turrets, and building one there adds a second
        // world entry to the same file.
        Restart("--world", "South");
        Assert.Empty(Plugin.Current);
        Run("press F2", "click BUILD TURRET", "quit");
        Assert.Equal(2, Codec.FromJson<SaveData>(File.ReadAllText(SaveFile)).worlds.Count);
    }
    [Fact] public void TheAuditRecoversUnknownKitsAndDespawnsSoldOnes() {
        Start(); Buy(); Buy(); Run("save");
        // The turret records are cleared, serial 1 is retired and nextSerial is set to 1. That
        // leaves kit 1 retired and kit 2 with no record.
        var save = Codec.FromJson<SaveData>(File.ReadAllText(SaveFile)); save.worlds[0].turrets.Clear(); save.worlds[0].retired.Add(1); save.nextSerial = 1;
        Engine.Reset(); File.WriteAllText(SaveFile, Codec.ToJson(save, true)); Start();
        Assert.Equal(2, Me.Inventory._items.Count);
        Run("wait 6");
        Assert.Contains("Recovered kit #2 from inventory;", Out.ToString());
        Assert.Equal(2, Assert.Single(Plugin.Current).serial);
        Assert.True(Me.Inventory._items[0] == null);
        Run("press F2", "click BUILD TURRET");
        // The next build is found as serial 3, so the counter has moved past the recovered serial
        // 2 even though the file said 1.
        Assert.NotNull(Plugin.Find(3));
    }
    [Fact] public void AMissingTurretIsHiddenAndStaysDeployedForTenSeconds() {
        Start(); Buy(); Deploy(); Run("quit");
        Restart();
        Run("wait 6");
        Assert.Contains("Startup audit: 0 existing turret records; 1 missing records retained for recovery and hidden from management.", Out.ToString());
        Assert.DoesNotContain("Turret #1", Run("press F2", "screen"));
        Assert.True(Turret().deployed);
        // Eleven more seconds pass before the missing turret stops being deployed.
        Run("wait 11");
        Assert.False(Turret().deployed);
    }
}
