/*
 * Runs a second player against the example host, either as a separate dotnet process fed console
 * commands or as an in-test ClientManager connected to the island's port. Join registers a reply
 * handler, connects, sends a PlayerJoin and pumps until there is one more Player object. Ask sends
 * a JSON Command with the next sequence number and pumps until a reply arrives. Pump interleaves
 * host frames with client pumps, so both sides advance on the test thread.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using FishNet.Managing.Client;
using PELSAZA;
using UnityEngine;
using Xunit;

/// <summary>A second player: a joined example process, or a client reaching the host over loopback TCP as one does.</summary>
public class NetworkTests : World {
    ClientManager guest = new();
    /// <summary>
    /// Each ReplyMessage from the host is decoded and appended here, and Ask returns the newest
    /// one.
    /// </summary>
    readonly List<Reply> replies = new();
    /// <summary>
    /// This holds the last sequence number Ask sent. It is reset to 0 whenever a new guest replaces
    /// the old one.
    /// </summary>
    int sequence;
    void Join(ulong steamId = 5) {
        // Players are counted before connecting, so the wait ends when exactly one more exists.
        if (Host == null) Start(); int players = UnityEngine.Object.FindObjectsByType<Player>().Length;
        guest.RegisterBroadcast<ReplyMessage>((m, _) => replies.Add(Codec.FromJson<Reply>(m.json)));
        guest.StartConnection(Island.Port);
        guest.Broadcast(new PlayerJoin { steamId = steamId, name = "Guest" });
        Pump(() => UnityEngine.Object.FindObjectsByType<Player>().Length == players + 1);
    }
    /// <summary>
    /// Runs at most 400 rounds of a 5 ms sleep, one host frame and one client pump, then fails the
    /// test if the condition still does not hold.
    /// </summary>
    void Pump(Func<bool> done) { for (int i = 0; i < 400 && !done(); i++) { Thread.Sleep(5); Host.Step(Host.Frame); guest.Pump(); } Assert.True(done()); }
    void Send(Command c) => guest.Broadcast(new RequestMessage { json = Codec.ToJson(c) });
    /// <summary>
    /// After the reply arrives, the host is stepped a further .15 s before the newest reply is
    /// returned.
    /// </summary>
    Reply Ask(string action, int serial = 0, int argument = 0) { int before = replies.Count; Send(new Command { action = action, serial = serial, argument = argument, sequence = ++sequence }); Pump(() => replies.Count > before); Host.Step(.15f); return replies[^1]; }
    [Fact] public void AJoinedClientsConsoleIsServedByTheHost() {
        Start(); int money = MoneyManager.Money; var output = new StringBuilder();
        // Starts the host assembly itself with --join, a name and its own folder under Dir.
        // Standard input and output are redirected, so commands go in and screen text comes back.
        var client = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" --join {Island.Port} --name Guest --dir \"{Path.Combine(Dir, "guest")}\"") { RedirectStandardInput = true, RedirectStandardOutput = true });
        client.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); }; client.BeginOutputReadLine();
        foreach (var line in new[] { "press F2", "click BUILD TURRET", "screen", "wait 2", "screen", "quit" }) client.StandardInput.WriteLine(line);
        // The host keeps stepping while the client process runs, so its side of the connection
        // keeps working. Stepping stops after 60 s, and the wait for exit follows regardless.
        for (var clock = Stopwatch.StartNew(); !client.HasExited && clock.Elapsed.TotalSeconds < 60;) { Thread.Sleep(5); Host.Step(Host.Frame); }
        client.WaitForExit();
        string shown = output.ToString();
        Assert.Contains("[Label] > Waiting for the host...", shown);
        Assert.Contains("[Label] > Turret kit purchased for $5,000 and added to your inventory.", shown);
        Assert.Contains("[Button] Turret #1 / PORTABLE", shown);
        Assert.Equal(("Guest", money - 5000), (Turret().ownerName, MoneyManager.Money));
        Assert.True(PELSAZA.Kit.Is(UnityEngine.Object.FindObjectsByType<Player>().Single(p => p.SteamName == "Guest").Inventory._items[0]));
    }
    [Fact] public void StaleOversizeOrFloodingRequestsAreDropped() {
        Join(); Ask("buykit");
        void Rename(string text, int seq, int protocol = 3) => Send(new Command { action = "rename", serial = 1, text = text, sequence = seq, protocol = protocol });
        // This sleeps 50 ms and steps .2 s, then sends a friendlyfire toggle and waits for it to
        // apply. Because it follows the renames on the same connection, its arrival marks them as
        // handled.
        void Marker(bool on, int seq) { Thread.Sleep(50); Host.Step(.2f); Send(new Command { action = "friendlyfire", serial = 1, argument = on ? 1 : 0, sequence = seq }); Pump(() => Turret().friendlyFire == on); }
        // Each of these four is expected to be dropped: a 1100-character name, protocol 2 where
        // the default is 3, sequence 0, and sequence 1, which the buykit Ask already used.
        Rename(new string('a', 1100), 10); Rename("wrong protocol", 11, 2); Rename("no sequence", 0); Rename("old", 1);
        Marker(true, 12);
        Assert.Null(Turret().customName);
        // After another .2 s, "first" is accepted, but "flood", sent right behind it, is dropped.
        Host.Step(.2f); Rename("first", 13); Rename("flood", 14); Marker(false, 15);
        Assert.Equal("first", Turret().customName);
        // Sequence 15 was already used by the marker, so "stale" is ignored.
        Rename("stale", 15); Marker(true, 16);
        Assert.Equal("first", Turret().customName);
    }
    [Fact] public void AClientGivenTheIdOfOneThatLeftIsServedFromItsFirstRequest() {
        // The replacement guest, Steam id 6, is handed the departed client's ClientId. Its
        // sequence starts again at 1, a number the old client already used, yet its first buykit
        // is still served.
        Join(); Ask("buykit"); Ask("rename", 1);
        int id = FishNet.InstanceFinder.ServerManager.Clients[^1].ClientId;
        guest.StopConnection(); Pump(() => FishNet.InstanceFinder.ServerManager.Clients.Count == 1);
        guest = new(); sequence = 0; Join(6);
        Assert.Equal(id, FishNet.InstanceFinder.ServerManager.Clients[^1].ClientId);
        Assert.Equal("Turret kit purchased for $5,000 and added to your inventory.", Ask("buykit").message);
    }
    [Fact] public void TheHostTakesOwnershipOfAClientsDroppedTurret() {
        Join(); Ask("buykit");
        // The guest drops its kit at x 5. The host then walks there and picks it up, but ownership
        // stays with the guest until the transfer is authorized.
        guest.Broadcast(new PlayerInput { position = new Vector3(5, 0, 0), look = Quaternion.identity, slot = 0, drop = true });
        Pump(() => Kit().SyncedHolder == null); Host.Step(1);
        Run("move 5 0 3.5", "look 5 0.5 0.8");
        Assert.Contains(GUI.Screen, c => c.text == "Turret #1   |   Owner: Guest");
        Run("hold E 1.2");
        Assert.Equal("Turret picked up into your inventory. It is still owned by Guest.", Status);
        Assert.Contains("This turret belongs to another player.", Run("slot 0", "press F2", "screen"));
        Run("click AUTHORIZE OWNERSHIP TRANSFER");
        Assert.Equal("Ownership transferred from Guest to Host.", Status);
        Assert.Equal(Me.SteamID, Turret().owner);
        Assert.Contains("[Button] Turret #1 / PORTABLE", Screen);
    }
}
