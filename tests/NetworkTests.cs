using System.Collections.Generic;
using System.Threading;
using FishNet.Managing.Client;
using PELSAZA;
using UnityEngine;
using Xunit;

/// <summary>A second player whose client reaches the host over loopback TCP, as a joined process does.</summary>
public class NetworkTests : World {
    readonly ClientManager guest = new();
    readonly List<Reply> replies = new();
    Snapshot state;
    int sequence;
    void Join() {
        Start();
        guest.RegisterBroadcast<ReplyMessage>((m, _) => replies.Add(Codec.FromJson<Reply>(m.json)));
        guest.RegisterBroadcast<StateMessage>((m, _) => state = Codec.FromJson<Snapshot>(m.json));
        guest.StartConnection(Island.Port);
        guest.Broadcast(new PlayerJoin { steamId = 5, name = "Guest" });
        Pump(() => UnityEngine.Object.FindObjectsByType<Player>().Length == 2);
    }
    void Pump(Func<bool> done) { for (int i = 0; i < 400 && !done(); i++) { Thread.Sleep(5); Host.Step(Host.Frame); guest.Pump(); } Assert.True(done()); }
    void Send(Command c) => guest.Broadcast(new RequestMessage { json = Codec.ToJson(c) });
    Reply Ask(string action, int serial = 0, int argument = 0) { int before = replies.Count; Send(new Command { action = action, serial = serial, argument = argument, sequence = ++sequence }); Pump(() => replies.Count > before); Host.Step(.15f); return replies[^1]; }
    Player GuestPlayer => UnityEngine.Object.FindObjectsByType<Player>().First(p => p.SteamID == 5);
    [Fact] public void AClientsRequestsAreRunByTheHostWhichRepliesAndSendsState() {
        Join(); int money = MoneyManager.Money;
        var reply = Ask("buykit");
        Assert.Equal(("Turret kit purchased for $5,000 and added to your inventory.", 1), (reply.message, reply.serial));
        Assert.Equal(money - 5000, MoneyManager.Money);
        Assert.True(PELSAZA.Kit.Is(GuestPlayer.Inventory._items[0]));
        Assert.Equal("Turret name saved.", Ask("rename", 1).message);
        Pump(() => state != null && state.turrets.Count == 1 && state.turrets[0].owner == 5);
        Assert.Equal("Island", state.world);
        Assert.Equal("Turret kit purchased for $10,000 and added to your inventory.", Ask("buykit").message);
        Assert.Equal(2, Plugin.Current.Count);
    }
    [Fact] public void StaleOversizeOrFloodingRequestsAreDropped() {
        Join(); Ask("buykit");
        void Rename(string text, int seq, int protocol = 3) => Send(new Command { action = "rename", serial = 1, text = text, sequence = seq, protocol = protocol });
        void Marker(bool on, int seq) { Thread.Sleep(50); Host.Step(.2f); Send(new Command { action = "friendlyfire", serial = 1, argument = on ? 1 : 0, sequence = seq }); Pump(() => Turret().friendlyFire == on); }
        Rename(new string('a', 1100), 10); Rename("wrong protocol", 11, 2); Rename("no sequence", 0); Rename("old", 1);
        Marker(true, 12);
        Assert.Null(Turret().customName);
        Host.Step(.2f); Rename("first", 13); Rename("flood", 14); Marker(false, 15);
        Assert.Equal("first", Turret().customName);
        Rename("stale", 15); Marker(true, 16);
        Assert.Equal("first", Turret().customName);
    }
    [Fact] public void TheHostTakesOwnershipOfAClientsDroppedTurret() {
        Join(); Ask("buykit");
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
