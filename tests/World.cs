/*
 * Base class for the host-driven tests. Each instance captures Console output into Out, makes a
 * unique temp folder, and starts the example host there with the folder, host id and money
 * appended to any extra arguments. Dispose resets the engine, restores the console and deletes the
 * folder. Parallel runs are disabled because Console.Out and the static Plugin and Player
 * instances are shared.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The example host on a fresh folder, with the console's output captured.</summary>
public abstract class World : IDisposable {
    readonly TextWriter console = Console.Out;
    protected readonly StringWriter Out = new();
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "pelsaza-" + Guid.NewGuid().ToString("N"));
    protected Host Host;
    protected World() => Console.SetOut(Out);
    /// <summary>
    /// Extra arguments come first and the fixed folder, host id and money follow them.
    /// </summary>
    protected Host Start(params string[] extra) => Host = new Host(extra.Concat(new[] { "--dir", Dir, "--host", "0", "--money", "1000000" }).ToArray());
    /// <summary>
    /// The output length is recorded first, so only text written by these commands is returned.
    /// </summary>
    protected string Run(params string[] commands) { int at = Out.GetStringBuilder().Length; foreach (var c in commands) Host.Run(c); return Out.ToString().Substring(at); }
    protected string Screen => Run("screen");
    /// <summary>
    /// Steps whole frames of simulated time until the condition holds or the seconds run out, then
    /// asserts it.
    /// </summary>
    protected void Until(Func<bool> done, float seconds = 10) { for (float s = 0; s < seconds && !done(); s += Host.Frame) Host.Step(Host.Frame); Assert.True(done()); }
    protected string Status => PELSAZA.Plugin.Instance.Status;
    protected static PELSAZA.Plugin Plugin => PELSAZA.Plugin.Instance;
    protected static Player Me => Player.LocalPlayer;
    protected PELSAZA.TurretData Turret(int serial = 1) => Plugin.Current.First(t => t.serial == serial);
    /// <summary>
    /// Inactive objects are included, but only spawned items carrying the given kit serial match.
    /// </summary>
    protected static Item Kit(int serial = 1) => UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include).First(i => i.IsSpawned && PELSAZA.Kit.Serial(i) == serial);
    protected void Buy() => Run("press F2", "click BUILD TURRET", "press F2");
    protected void BuyWithGun() => Run("press F2", "click BUILD TURRET", "click +", "click Pistol", "press F2");
    protected void Deploy(int slot = 0) => Run("slot " + slot, "look 0 0 4", "hold E 1.2");
    /// <summary>Stands in for a restart: the plug-in and the island go, then come back on the same folder.</summary>
    protected void Restart(params string[] extra) { Engine.Reset(); Start(extra); }
    public void Dispose() { Engine.Reset(); Console.SetOut(console); if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
}
