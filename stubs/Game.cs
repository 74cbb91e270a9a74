// Stand-in for the host game's own types (global namespace): items, weapons, creatures, players with inventory
// and hands, money, the server, the HUD's inventory slots, and the game's save of money, inventories and world
// items. Island.Boot builds the island the way the game loads a world. Methods that the plug-in patches keep
// the game's parameter names and are NoInlining so the patches take effect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Unlike FishNet's SyncVar&lt;T&gt;, this one is only a field: setting Value sends nothing to
/// clients and raises no change event.
/// </summary>
public sealed class SyncVar<T> { public T Value; }
[Serializable] public sealed class SavedItem {
    public bool Exists; public int ItemID; public float BettingMultiplier = 1, Weight = 1;
    public int SkinIndex, Sight, BarrelAttachment, AmmoType; public bool ExtendedMag, LaserSight;
}

public class Item : NetworkBehaviour {
    byte _id; int _cost; int _worth;
    bool _ignoredBySeagulls, _ignoredByMoneyNPC, _ignoredByCloseDots;
    Vector3 _heldPos = new(.3f, -.3f, .6f);
    Collider[] _worldColliders = new Collider[0]; Collider _pickUpCollider;
    GameObject _outOfHandHolder, _inHandHolder;
    Mesh _mesh; float _inventoryMeshScale = 1; Vector3 _inventoryMeshPos, _inventoryMeshRot;
    List<Renderer> _renderers = new();
    bool _disablePlayerColOnGround = true;
    public SyncVar<Item> _rodAttachedTo = new();
    float bettingMultiplier = 1; int skin;
    [NonSerialized] Player syncedHolder, holder; [NonSerialized] bool inInventory;
    public byte ID => _id;
    public int Cost => _cost;
    public float BettingMultiplier => bettingMultiplier;
    public Player SyncedHolder => syncedHolder;
    /// <summary>The player whose hands hold the item.</summary>
    public Player Holder => holder;
    public bool HasPlayerHolder => syncedHolder != null;
    public bool IsInInventory => inInventory;
    public RigidbodySync RigidbodySync => GetComponent<RigidbodySync>();
    public Vector3 InventoryMeshRot => _inventoryMeshRot;
    public Mesh InventoryMesh => _mesh;
    internal Vector3 HeldPos => _heldPos;
    /// <summary>Whether players bump into the item (the layer UpdateLayer chose).</summary>
    public bool PlayerCollision { get; private set; } = true;
    internal static Item Define(GameObject go, byte id, int cost, Mesh mesh) {
        var item = go.GetComponent<Item>(); item._id = id; item._cost = cost; item._worth = cost / 2; item._mesh = mesh; return item;
    }
    internal void SetColliders(Collider[] world, Collider pickUp) { _worldColliders = world; _pickUpCollider = pickUp; }
    internal void SetHolders(GameObject outOfHand, GameObject inHand, List<Renderer> renderers) { _outOfHandHolder = outOfHand; _inHandHolder = inHand; _renderers = renderers; }
    public virtual void LoadFromSave(SavedItem data) { bettingMultiplier = data.BettingMultiplier; skin = data.SkinIndex; }
    public virtual SavedItem Save() => new SavedItem { Exists = true, ItemID = _id, BettingMultiplier = bettingMultiplier, SkinIndex = skin };
    public void ServerSetSkin(int skinIndex) => skin = skinIndex;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetSyncedHolder(Player newHolder, bool asServer) => syncedHolder = newHolder;
    internal void Store(Player player) { syncedHolder = player; inInventory = true; }
    internal void Hold(Player player) { holder = player; inInventory = inInventory && player.Inventory.HasItemInInventory(this); gameObject.SetActive(true); SetWorldColliders(false); }
    internal void Release() => holder = null;
    /// <summary>Leaves the hands for the world in front of the holder.</summary>
    public void Drop() {
        Player from = holder ?? syncedHolder; holder = null; inInventory = false;
        if (from != null) transform.position = from.CamObject.position + from.CamObject.forward * .8f;
        gameObject.SetActive(true); SetWorldColliders(true); UpdateLayer();
    }
    public void SpawnFromInventory() { inInventory = false; gameObject.SetActive(true); }
    /// <summary>Out of the hands into the inventory: hidden from the world, its colliders off.</summary>
    public void PutInInventory() { inInventory = true; holder = null; SetWorldColliders(false); }
    /// <summary>Makes the local state follow the synced holder: in the holder's hands, or loose in the world.</summary>
    public void ReconcileLocalHolderWithSyncedHolder() {
        if (syncedHolder == null) { holder = null; inInventory = false; gameObject.SetActive(true); SetWorldColliders(true); UpdateLayer(); return; }
        if (holder != syncedHolder) PickUp(syncedHolder, false, false);
    }
    void SetWorldColliders(bool on) { foreach (var c in _worldColliders) if (c != null) c.enabled = on; if (_pickUpCollider != null) _pickUpCollider.enabled = on; }
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetName() => name.Replace("(Clone)", "");
    /// <summary>The local call sends the pickup to the server; the replay puts the item in a free slot (or the hands) unless it is there already, and in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void PickUp(Player player, bool calledFromLocal, bool sendToServer) {
        if (sendToServer) { if (InstanceFinder.IsServerStarted) PickUp(player, false, false); return; }
        if (calledFromLocal) return;
        SetSyncedHolder(player, true);
        if (syncedHolder != player) return;
        int slot = player.Inventory.HasItemInInventory(this) ? -1 : player.Inventory.FreeSlot();
        if (slot >= 0) player.Inventory.AddItem((byte)slot, this);
        player.Holding.SetHeldItem(this);
    }
    public bool CanPickUp { [MethodImpl(MethodImplOptions.NoInlining)] get => IsSpawned && syncedHolder == null && !inInventory; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DestroyItem() { if (IsSpawned) InstanceFinder.ServerManager.Despawn(gameObject); }
    /// <summary>Loose items on the ground stop colliding with players when the item asks for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateLayer() => PlayerCollision = holder != null || !_disablePlayerColOnGround;
}
public class Tool : Item { Animation _anim; internal void SetAnimation(Animation animation) => _anim = animation; }
public sealed class WeaponInfo { public int ProjectileDamage { get; set; } }
public sealed class BulletUpgrade { public int Damage { get; set; } }
public sealed class ItemSkin { public Color Tint; }
public sealed class SkinPreset { public List<ItemSkin> Skins { get; } = new(); }
public sealed class Weapon : Tool {
    WeaponInfo _weaponInfo; int _projectileCountPerShot = 1; bool _hasLastReloadAnim, _hasLastFireAnim;
    AudioSequence _fireAudioSeq, _fireLastAudioSeq, _reloadAudioSeq, _reloadLastAudioSeq;
    public Attachments Attachments => GetComponent<Attachments>();
    public SkinPreset SkinPreset { get; internal set; }
    internal void Define(WeaponInfo info, int pellets, AudioSequence fire, AudioSequence reload) { _weaponInfo = info; _projectileCountPerShot = pellets; _fireAudioSeq = fire; _reloadAudioSeq = reload; }
    /// <summary>Also fits the saved sight, barrel and laser.</summary>
    public override void LoadFromSave(SavedItem data) { base.LoadFromSave(data); Attachments?.Fit(data); }
}
public sealed class Attachments : MonoBehaviour {
    BulletUpgrade[] _bulletUpgrades; int _defaultAmmoPerMag, _extendedAmmoPerMag;
    List<Sight> _sights = new(); List<BarrelAttachment> _barrelAttachments = new(); LaserSight _laserSight;
    public bool UseSniperUi { get; internal set; }
    internal void Define(int magazine, int extended, BulletUpgrade[] upgrades, List<Sight> sights, List<BarrelAttachment> barrels, LaserSight laser) { _defaultAmmoPerMag = magazine; _extendedAmmoPerMag = extended; _bulletUpgrades = upgrades; _sights = sights; _barrelAttachments = barrels; _laserSight = laser; }
    internal void Fit(SavedItem data) {
        for (int i = 0; i < _sights.Count; i++) _sights[i].gameObject.SetActive(i == data.Sight);
        for (int i = 0; i < _barrelAttachments.Count; i++) _barrelAttachments[i].gameObject.SetActive(i == data.BarrelAttachment);
        if (_laserSight != null) _laserSight.gameObject.SetActive(data.LaserSight);
    }
}
public sealed class Sight : MonoBehaviour { }
public sealed class LaserSight : MonoBehaviour { }
public sealed class BarrelAttachment : MonoBehaviour {
    public Transform FirePoint { get; internal set; }
    public ParticleSystem FireParticle { get; internal set; }
    public string FireSound { get; internal set; }
    public int FireSoundCount { get; internal set; } = 1;
    public bool UseMediumSoundDistance { get; internal set; }
    public float FireSoundVolume { get; internal set; } = 1;
    public string GetFireSound(float pitch) => FireSound;
}
public static class ShaderManager {
    public static void ApplyItemSkin(ItemSkin skin, Renderer renderer, bool inHand) { if (renderer.sharedMaterial != null) renderer.sharedMaterial.color = skin.Tint; }
}
public sealed class AudioSequenceStep {
    public float Timer { get; internal set; }
    public float Volume { get; internal set; } = 1;
    public AudioClip Clip { get; internal set; }
    public AudioClip GetRandomClip() => Clip;
}
public sealed class AudioSequence { public AudioSequenceStep[] Steps { get; internal set; } public float Volume { get; internal set; } = 1; }
public enum AudioDistance { MEDIUM, LONG }
public static class AudioManager {
    public static void PlayRandomClipAt(string clipName, int min, int max, Vector3 position, bool local, AudioDistance distance, float volume) => Engine.Record("sound " + clipName + " (" + min + "-" + max + ") at " + position + " " + distance);
}

public enum BossType { None, Albatross }
public class Creature : Item {
    int hp = 30;
    public BossType BossType { get; internal set; }
    public bool IsDead => hp <= 0;
    public int Hp => hp;
    internal void Define(int hitPoints, BossType boss) { hp = hitPoints; BossType = boss; }
    /// <summary>Lowers the hit points by damage; the creature dies at 0.</summary>
    public void ServerChangeHp(int damage) { if (IsDead) return; hp = Math.Max(0, hp - damage); if (IsDead) Engine.Record(name + " died"); }
    public void ObserverHit(Player player, Vector3 point, Vector3 dir, int damage) => Engine.Record(name + " hit by " + player.SteamName + " for " + damage);
}
public sealed class Bird : Creature { }
public sealed class Fish : Creature { }
public sealed class Albatross : Creature { }

public sealed class PlayerHands { readonly Player player; internal PlayerHands(Player player) { this.player = player; } public void DropItem(bool playAnimation, Item item) { if (item != null && item.Holder == player) item.Release(); } }
public sealed class PlayerDying { public bool IsDead { get; internal set; } }
public sealed class Player : NetworkBehaviour {
    public static Player LocalPlayer { get; internal set; }
    public ulong SteamID { get; internal set; }
    public string SteamName { get; internal set; }
    public int Health { get; internal set; } = 100;
    public Transform CamObject { get; private set; }
    public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    public PlayerHolding Holding => GetComponent<PlayerHolding>();
    public PlayerHands Hands { get; private set; }
    public PlayerDying Dying { get; } = new();
    public bool BlockInputs { [MethodImpl(MethodImplOptions.NoInlining)] get => Dying.IsDead || PauseManager.IsPaused; }
    public Quaternion CurPlayerRot => Quaternion.Euler(0, CamObject.rotation.eulerAngles.y, 0);
    internal static Player Create(string name, ulong steamId, Vector3 position, NetworkConnection owner) {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Player") };
        go.SetActive(false);
        go.transform.position = position;
        var body = go.AddComponent<BoxCollider>(); body.center = new Vector3(0, .9f, 0); body.size = new Vector3(.6f, 1.8f, .6f);
        var player = go.AddComponent<Player>(); player.SteamID = steamId; player.SteamName = name; player.Hands = new PlayerHands(player);
        go.AddComponent<PlayerInventory>(); go.AddComponent<PlayerHolding>();
        var cam = new GameObject("Camera"); cam.transform.SetParent(go.transform, false); cam.transform.localPosition = new Vector3(0, 1.6f, 0); cam.AddComponent<PlayerCamera>();
        player.CamObject = cam.transform;
        go.SetActive(true);
        if (InstanceFinder.IsServerStarted) InstanceFinder.ServerManager.Spawn(go, owner);
        return player;
    }
    /// <summary>The player's own input: the host applies it, a client also sends it to the host.</summary>
    public void Move(Vector3 position) { transform.position = position; Forward(); }
    public void Look(Vector3 point) { CamObject.GetComponent<PlayerCamera>().target = point; }
    public void Select(int slot) { Inventory.ServerSetSyncedCurSlot(slot); Forward(); }
    public void DropHeld() {
        if (!InstanceFinder.IsServerStarted) { Forward(drop: true); return; }
        Item held = Holding.HeldItem; if (held == null) return;
        Inventory.RemoveItem(held); Hands.DropItem(false, held); Holding.DropItem(false, held); held.Drop(); held.SetSyncedHolder(null, true); held.ReconcileLocalHolderWithSyncedHolder();
    }
    internal void Forward(bool drop = false) {
        if (this != LocalPlayer || InstanceFinder.IsServerStarted || !InstanceFinder.IsClientStarted) return;
        InstanceFinder.NetworkManager.ClientManager.Broadcast(new PlayerInput { position = transform.position, look = CamObject.rotation, slot = Inventory._syncedCurSlot.Value, drop = drop });
    }
    void Update() { if (this == LocalPlayer && CamObject.GetComponent<PlayerCamera>().turned) { CamObject.GetComponent<PlayerCamera>().turned = false; Forward(); } }
    void OnDestroy() { if (LocalPlayer == this) LocalPlayer = null; }
}
public sealed class PlayerInventory : MonoBehaviour {
    public Dictionary<byte, Item> _items = new();
    public SyncVar<int> _syncedCurSlot = new();
    Player Player => GetComponent<Player>();
    public Item SyncedCurItem => _items.TryGetValue((byte)_syncedCurSlot.Value, out var item) && item != null ? item : null;
    public int GetTotalSlots() => 6;
    internal int FreeSlot() { for (byte i = 0; i < GetTotalSlots(); i++) if (!_items.TryGetValue(i, out var item) || item == null) return i; return -1; }
    /// <summary>Puts the item in the slot with the player as its holder; in hand when the slot is selected.</summary>
    public void AddItem(byte slot, Item item) {
        if (slot >= GetTotalSlots() || _items.TryGetValue(slot, out var taken) && taken != null) return;
        _items[slot] = item; item.Store(Player);
        if (slot == _syncedCurSlot.Value) Player.Holding.SetHeldItem(item); else item.PutInInventory();
    }
    public void RemoveItem(Item item) { foreach (var slot in _items.Where(e => e.Value == item).Select(e => e.Key).ToArray()) _items.Remove(slot); }
    public bool HasItemInInventory(Item item) => item != null && _items.Values.Contains(item);
    /// <summary>Selects a slot: the held item follows it.</summary>
    public void ServerSetSyncedCurSlot(int slot) {
        Item old = Player.Holding.HeldItem, next = _items.TryGetValue((byte)slot, out var found) && found != null ? found : null;
        _syncedCurSlot.Value = slot;
        if (old == next) return;
        if (old != null && HasItemInInventory(old)) { old.PutInInventory(); Player.Holding.SetHeldItem(null); }
        if (next != null) { if (old != null && Player.Holding.HeldItem == old) Player.DropHeld(); next.SpawnFromInventory(); Player.Holding.SetHeldItem(next); }
    }
}
public sealed class PlayerHolding : MonoBehaviour {
    Player Player => GetComponent<Player>();
    public Item HeldItem { get; private set; }
    public Item UninitializedHeldItem { get; private set; }
    public void SetHeldItem(Item item) { HeldItem?.Release(); HeldItem = item; item?.Hold(Player); }
    public void SetUninitializedHeldItem(Item item) => UninitializedHeldItem = item;
    public void DropItem(bool playAnimation, Item item) { if (HeldItem == item && item != null) { HeldItem = null; item.Release(); } }
    public void PickUpItem(Item item, bool playAnimation) => SetHeldItem(item);
    /// <summary>The game's tap-E pickup of the loose item under the crosshair, within 3 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void PickUpInput() {
        Transform cam = Player.CamObject;
        var hit = Physics.RaycastAll(cam.position, cam.forward, 3f, ~(1 << LayerMask.NameToLayer("Player")), QueryTriggerInteraction.Collide).OrderBy(h => h.distance).FirstOrDefault();
        Item item = hit.collider == null ? null : hit.collider.GetComponentInParent<Item>();
        if (item != null && item.CanPickUp) item.PickUp(Player, true, true);
    }
    void Update() {
        if (Player == Player.LocalPlayer && !Player.BlockInputs && Keyboard.current.eKey.wasPressedThisFrame) PickUpInput();
        if (HeldItem != null) { Transform cam = Player.CamObject; HeldItem.transform.SetPositionAndRotation(cam.position + cam.rotation * HeldItem.HeldPos, cam.rotation); }
    }
}
/// <summary>Turns the camera toward the point the player looks at; the game calls its input methods every frame.</summary>
public sealed class PlayerCamera : MonoBehaviour {
    internal Vector3? target; internal bool turned;
    public static void ToggleMouse(bool show) { Cursor.lockState = show ? CursorLockMode.None : CursorLockMode.Locked; Cursor.visible = show; }
    [MethodImpl(MethodImplOptions.NoInlining)] void MouseClick() { if (Cursor.lockState != CursorLockMode.Locked && !PauseManager.IsPaused) ToggleMouse(false); }
    [MethodImpl(MethodImplOptions.NoInlining)] void MouseInput() { if (target == null) return; Vector3 to = target.Value - transform.position; target = null; if (to.sqrMagnitude > 0) { transform.rotation = Quaternion.LookRotation(to, Vector3.up); turned = true; } }
    [MethodImpl(MethodImplOptions.NoInlining)] void ControllerRotation() { }
    [MethodImpl(MethodImplOptions.NoInlining)] void ApplyAimAssist() { }
    void Update() { if (GetComponentInParent<Player>() != Player.LocalPlayer) return; MouseClick(); MouseInput(); ControllerRotation(); ApplyAimAssist(); }
}
public static class PlayerManager { public static Player GetPlayerFromBodyPart(Transform bodyPart) => bodyPart == null ? null : bodyPart.GetComponentInParent<Player>(); }
public sealed class PauseManager : MonoBehaviour {
    public static bool IsPaused { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] void PauseInput(InputAction.CallbackContext context) { if (context.performed) { IsPaused = !IsPaused; PlayerCamera.ToggleMouse(IsPaused); } }
    void Update() { if (Keyboard.current.escapeKey.wasPressedThisFrame) PauseInput(new InputAction.CallbackContext { performed = true }); }
    void OnDestroy() => IsPaused = false;
}
public static class IslandManager { public static bool IsLoading { get; internal set; } }
public sealed class MoneyManager : MonoBehaviour {
    public static MoneyManager Instance { get; private set; }
    /// <summary>The shared balance of every player.</summary>
    public static int Money { get; internal set; }
    public static void AddMoney(int amount, Player player) => Money += amount;
    public static void RemoveMoney(int amount, Player player) => Money -= amount;
    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}
/// <summary>Despawns loose items farther than 250 m from every player, every 5 s.</summary>
public sealed class ItemManager : MonoBehaviour {
    float next;
    [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveItemsFarAwar(List<Item> toRemove) { foreach (var item in toRemove) InstanceFinder.ServerManager.Despawn(item.gameObject); }
    void Update() {
        if (!InstanceFinder.IsServerStarted || Time.time < next) return; next = Time.time + 5;
        var players = FindObjectsByType<Player>();
        var far = FindObjectsByType<Item>().Where(i => i.IsSpawned && !i.HasPlayerHolder && i is not Creature && players.All(p => Vector3.Distance(p.transform.position, i.transform.position) > 250)).ToList();
        if (far.Count > 0) RemoveItemsFarAwar(far);
    }
}
/// <summary>The game's own server object: items spawn under DynamicObjectsHolder; it deals damage to players.</summary>
public sealed class Server : NetworkBehaviour {
    public static Server Instance { get; private set; }
    public Transform DynamicObjectsHolder { get; private set; }
    void Awake() { Instance = this; DynamicObjectsHolder = new GameObject("Dynamic Objects").transform; }
    void OnDestroy() { if (Instance == this) Instance = null; }
    public void HitPlayer(Player target, int damage, Vector3 direction, Vector3 point, int hitType, Player attacker) {
        target.Health = Math.Max(0, target.Health - damage); target.Dying.IsDead = target.Health == 0;
        Engine.Record(target.SteamName + " hit for " + damage + (attacker == null ? "" : " by " + attacker.SteamName + "'s turret"));
    }
}
public sealed class InventorySlot : MonoBehaviour {
    RawImage _itemImage; MeshFilter _filter; Renderer _renderer;
    public Item Item { get; private set; }
    internal void Define(RawImage image, MeshFilter filter, Renderer renderer) { _itemImage = image; _filter = filter; _renderer = renderer; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetItem(Item item) { Item = item; _filter.sharedMesh = item == null ? null : item.InventoryMesh; _renderer.enabled = item != null; _itemImage.color = item == null ? Color.clear : Color.white; }
}
/// <summary>One InventorySlot per slot of the local player, told when the slot's item changes.</summary>
public sealed class Hud : MonoBehaviour {
    public readonly List<InventorySlot> Slots = new();
    void LateUpdate() {
        var inventory = Player.LocalPlayer == null ? null : Player.LocalPlayer.Inventory; if (inventory == null) return;
        for (byte i = 0; i < Slots.Count; i++) { Item item = inventory._items.TryGetValue(i, out var found) && found != null ? found : null; if (Slots[i].Item != item) Slots[i].SetItem(item); }
    }
}

public sealed class WorldItemSave { public SavedItem Item; public float[] Position, Rotation; }
public sealed class PlayerSave { public ulong SteamID; public SavedItem HeldItem; public List<SavedItem> InventoryItems; }
public sealed class ServerSave { public string Name; public int Money; public List<PlayerSave> Players = new(); public List<WorldItemSave> WorldItems = new(); }
public sealed class SaveManager : MonoBehaviour {
    const int MaxWorldItems = 64;
    static bool _worldItemsLoaded;
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };
    internal static string folder;
    public static ServerSave CurServerSave { get; private set; }
    static string PathOf(string world) => Path.Combine(folder, "saves", world + ".json");
    internal static void Open(string world) {
        _worldItemsLoaded = false; string path = PathOf(world);
        CurServerSave = File.Exists(path) ? JsonSerializer.Deserialize<ServerSave>(File.ReadAllText(path), Json) : new ServerSave { Name = world };
        MoneyManager.Money = File.Exists(path) ? CurServerSave.Money : MoneyManager.Money;
        IslandManager.IsLoading = true;
    }
    /// <summary>The frame after the island boots, the saved items are spawned: the local player's into its slots, the rest into the world.</summary>
    void Update() {
        if (_worldItemsLoaded || CurServerSave == null) return;
        foreach (var saved in CurServerSave.Players.Where(p => Player.LocalPlayer != null && p.SteamID == Player.LocalPlayer.SteamID)) {
            var player = Player.LocalPlayer;
            for (int i = 0; saved.InventoryItems != null && i < saved.InventoryItems.Count; i++) { var item = Island.SpawnSaved(saved.InventoryItems[i], player.transform.position); if (item != null) player.Inventory.AddItem((byte)i, item); }
            var held = Island.SpawnSaved(saved.HeldItem, player.transform.position); if (held != null) { held.SetSyncedHolder(player, true); player.Holding.SetHeldItem(held); }
        }
        foreach (var w in CurServerSave.WorldItems) { var item = Island.SpawnSaved(w.Item, new Vector3(w.Position[0], w.Position[1], w.Position[2])); if (item != null) item.transform.rotation = new Quaternion(w.Rotation[0], w.Rotation[1], w.Rotation[2], w.Rotation[3]); }
        _worldItemsLoaded = true; IslandManager.IsLoading = false;
    }
    /// <summary>Lower is kept first when the world has more loose items than the save holds: the nearest to a player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static int GetWorldItemSavePriority(Item item) => (int)FindObjectsByType<Player>().Select(p => Vector3.Distance(p.transform.position, item.transform.position)).DefaultIfEmpty(0).Min() + 1;
    /// <summary>Writes the money, every player's held and inventory items (keeping players who are away) and the loose world items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static void SaveServer() {
        if (CurServerSave == null) return;
        var players = FindObjectsByType<Player>();
        var save = new ServerSave { Name = CurServerSave.Name, Money = MoneyManager.Money, Players = CurServerSave.Players.Where(p => players.All(x => x.SteamID != p.SteamID)).ToList() };
        foreach (var p in players) {
            Item held = p.Holding.HeldItem;
            save.Players.Add(new PlayerSave { SteamID = p.SteamID, HeldItem = held != null && !p.Inventory.HasItemInInventory(held) ? held.Save() : new SavedItem(),
                InventoryItems = Enumerable.Range(0, p.Inventory.GetTotalSlots()).Select(i => p.Inventory._items.TryGetValue((byte)i, out var item) && item != null ? item.Save() : new SavedItem()).ToList() });
        }
        save.WorldItems = FindObjectsByType<Item>().Where(i => i.IsSpawned && !i.HasPlayerHolder && i is not Creature).OrderBy(GetWorldItemSavePriority).Take(MaxWorldItems)
            .Select(i => new WorldItemSave { Item = i.Save(), Position = new[] { i.transform.position.x, i.transform.position.y, i.transform.position.z }, Rotation = new[] { i.transform.rotation.x, i.transform.rotation.y, i.transform.rotation.z, i.transform.rotation.w } }).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(save.Name)));
        File.WriteAllText(PathOf(save.Name), JsonSerializer.Serialize(save, Json));
        CurServerSave = save;
    }
    void OnDestroy() { CurServerSave = null; _worldItemsLoaded = false; IslandManager.IsLoading = false; }
}
/// <summary>Holds the kinematic state and who simulates a loose item; a loose item that is not kinematic falls to the ground.</summary>
public sealed class RigidbodySync : MonoBehaviour {
    public bool Kinematic { get; private set; }
    public NetworkConnection Simulator { get; private set; }
    public void ServerSetSyncedSimulator(NetworkConnection connection) => Simulator = connection;
    public void TeleportToPosRot(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetKinematic(bool kinematic) => Kinematic = kinematic;
    /// <summary>An explosion's push: the item simulates itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartSimulateLocal() => SetKinematic(false);
    void Update() {
        Item item = GetComponent<Item>(); if (Kinematic || item == null || item.HasPlayerHolder || item.Holder != null) return;
        var below = Physics.RaycastAll(transform.position + Vector3.up * .05f, -Vector3.up, 100, 1 << 0, QueryTriggerInteraction.Ignore).Where(h => h.collider.GetComponentInParent<Item>() != item).OrderBy(h => h.distance).ToArray();
        if (below.Length == 0) return;
        float fall = Mathf.Min(below[0].distance - .05f, 8 * Time.deltaTime);
        if (fall > .001f) transform.position -= Vector3.up * fall; else SetKinematic(true);
    }
}

public sealed class GameInfo : MonoBehaviour {
    static Dictionary<byte, Item> _idToSpawnable = new(), _allItems = new();
    static Dictionary<string, Item> _nameToSpawnable = new();
    /// <summary>Level geometry: the Default layer.</summary>
    public static int LevelLayer => 1 << 0;
    internal static Transform prefabs;
    public static Item Get(byte id) => _idToSpawnable.TryGetValue(id, out var item) ? item : null;
    public static Item Get(string name) => _nameToSpawnable.TryGetValue(name, out var item) ? item : null;
    /// <summary>Fills the item tables with the game's prefabs, kept under an inactive holder so they never wake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() {
        _idToSpawnable.Clear(); _allItems.Clear(); _nameToSpawnable.Clear();
        prefabs = new GameObject("Game prefabs").transform; prefabs.gameObject.SetActive(false);
        Add(Island.Plain("Rock", 3, 40)); Add(Island.Plain("Bucket", 7, 120));
        Add(Island.Weapon("Pistol", 10, 900, damage: 12, pellets: 1, magazine: 8, extended: 12, sniperUi: false, reload: 1.6f, upgrades: new[] { 12, 18 }));
        Add(Island.Weapon("Scattergun", 11, 2500, damage: 6, pellets: 8, magazine: 4, extended: 6, sniperUi: false, reload: 0, upgrades: null));
        Add(Island.Weapon("Marksman Rifle", 12, 6000, damage: 45, pellets: 1, magazine: 5, extended: 7, sniperUi: true, reload: 3.2f, upgrades: null));
        Add(Island.Creature<Bird>("Seagull", 40, 20, BossType.None)); Add(Island.Creature<Fish>("Fish", 41, 40, BossType.None)); Add(Island.Creature<Albatross>("Albatross", 42, 200, BossType.Albatross));
    }
    static void Add(Item item) { item.transform.SetParent(prefabs, false); _idToSpawnable[item.ID] = item; _allItems[item.ID] = item; _nameToSpawnable[item.name.ToLowerInvariant()] = item; }
    void OnDestroy() { if (prefabs != null) Destroy(prefabs.gameObject); }
}

/// <summary>What a joined client tells the host: who it is, then its own input.</summary>
public struct PlayerJoin : IBroadcast { public ulong steamId; public string name; }
public struct PlayerInput : IBroadcast { public Vector3 position; public Quaternion look; public int slot; public bool drop; }

/// <summary>Builds the island the way the game loads a world, and the items, weapons and creatures it spawns.</summary>
public static class Island {
    public static Player Boot(string folder, string world, int money, string name, ulong steamId, int? joinPort = null, ushort hostPort = 0) {
        SaveManager.folder = folder; MoneyManager.Money = money;
        GenericWriter<PlayerJoin>.SetWrite((w, v) => w.WriteString(JsonSerializer.Serialize(v, new JsonSerializerOptions { IncludeFields = true })));
        GenericReader<PlayerJoin>.SetRead(r => JsonSerializer.Deserialize<PlayerJoin>(r.ReadStringAllocated(), new JsonSerializerOptions { IncludeFields = true }));
        GenericWriter<PlayerInput>.SetWrite((w, v) => w.WriteString(string.Join(",", new object[] { v.position.x, v.position.y, v.position.z, v.look.x, v.look.y, v.look.z, v.look.w, v.slot, v.drop }.Select(f => Convert.ToString(f, CultureInfo.InvariantCulture)))));
        GenericReader<PlayerInput>.SetRead(r => { var f = r.ReadStringAllocated().Split(','); float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture); return new PlayerInput { position = new Vector3(F(0), F(1), F(2)), look = new Quaternion(F(3), F(4), F(5), F(6)), slot = int.Parse(f[7]), drop = bool.Parse(f[8]) }; });
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (joinPort == null) { Port = network.StartHost(hostPort); network.ServerManager.RegisterBroadcast<PlayerJoin>(Joined); network.ServerManager.RegisterBroadcast<PlayerInput>(Input); }
        else network.ClientManager.StartConnection((ushort)joinPort);
        var ground = new GameObject("Ground"); ground.transform.position = new Vector3(0, -.5f, 0); ground.AddComponent<BoxCollider>().size = new Vector3(200, 1, 200);
        var water = new GameObject("Water") { layer = LayerMask.NameToLayer("Water") }; water.transform.position = new Vector3(40, -.45f, 0); water.AddComponent<BoxCollider>().size = new Vector3(20, 1, 20);
        var cliff = new GameObject("Cliff"); cliff.transform.position = new Vector3(-20, 5, 0); cliff.AddComponent<BoxCollider>().size = new Vector3(10, 10, 10);
        new GameObject("MoneyManager").AddComponent<MoneyManager>();
        new GameObject("Server").AddComponent<Server>();
        new GameObject("PauseManager").AddComponent<PauseManager>();
        new GameObject("ItemManager").AddComponent<ItemManager>();
        new GameObject("GameInfo").AddComponent<GameInfo>();
        if (joinPort == null) { new GameObject("SaveManager").AddComponent<SaveManager>(); SaveManager.Open(world); }
        Player.LocalPlayer = Player.Create(name, steamId, Vector3.zero, network.ServerManager.local);
        var hud = new GameObject("HUD", typeof(RectTransform)).AddComponent<Hud>();
        for (int i = 0; i < Player.LocalPlayer.Inventory.GetTotalSlots(); i++) {
            var slot = new GameObject("Slot " + i, typeof(RectTransform)); slot.transform.SetParent(hud.transform, false);
            var image = new GameObject("Image", typeof(RectTransform), typeof(RawImage)); image.transform.SetParent(slot.transform, false);
            var preview = new GameObject("Preview"); preview.transform.SetParent(slot.transform, false);
            var s = slot.AddComponent<InventorySlot>(); s.Define(image.GetComponent<RawImage>(), preview.AddComponent<MeshFilter>(), preview.AddComponent<MeshRenderer>()); hud.Slots.Add(s);
        }
        if (joinPort != null) network.ClientManager.Broadcast(new PlayerJoin { steamId = steamId, name = name });
        return Player.LocalPlayer;
    }
    /// <summary>The port the host listens on.</summary>
    public static ushort Port { get; private set; }
    static void Joined(NetworkConnection connection, PlayerJoin join, Channel channel) => Player.Create(join.name, join.steamId, Vector3.zero, connection);
    static void Input(NetworkConnection connection, PlayerInput input, Channel channel) {
        var player = UnityEngine.Object.FindObjectsByType<Player>().FirstOrDefault(p => p.Owner == connection); if (player == null) return;
        player.transform.position = input.position; player.CamObject.rotation = input.look;
        if (player.Inventory._syncedCurSlot.Value != input.slot) player.Inventory.ServerSetSyncedCurSlot(input.slot);
        if (input.drop) player.DropHeld();
    }
    /// <summary>Spawns a copy of a prefab on the server under the dynamic objects.</summary>
    public static T Spawn<T>(T prefab, Vector3 position) where T : Item {
        T item = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
        InstanceFinder.ServerManager.Spawn(item.gameObject); item.ReconcileLocalHolderWithSyncedHolder(); return item;
    }
    public static Creature SpawnCreature(string kind, Vector3 position) { var prefab = GameInfo.Get(kind) as Creature; if (prefab == null) return null; var c = Spawn(prefab, position); c.name = prefab.name; c.RigidbodySync.SetKinematic(true); return c; }
    internal static Item SpawnSaved(SavedItem saved, Vector3 position) {
        Item prefab = saved == null || !saved.Exists ? null : GameInfo.Get((byte)saved.ItemID); if (prefab == null) return null;
        Item item = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
        item.LoadFromSave(saved); InstanceFinder.ServerManager.Spawn(item.gameObject); item.ReconcileLocalHolderWithSyncedHolder(); return item;
    }
    static GameObject Body(string name, out Item item, Type type, byte id, int cost, Vector3 size) {
        var go = new GameObject(name); go.AddComponent<NetworkObject>(); go.AddComponent<RigidbodySync>();
        item = (Item)go.AddComponent(type);
        var world = go.AddComponent<BoxCollider>(); world.center = new Vector3(0, size.y / 2, 0); world.size = size;
        var pickUp = go.AddComponent<SphereCollider>(); pickUp.isTrigger = true; pickUp.radius = size.magnitude / 2; pickUp.center = world.center;
        var model = GameObject.CreatePrimitive(PrimitiveType.Cube); model.name = "Model"; UnityEngine.Object.DestroyImmediate(model.GetComponent<Collider>());
        model.transform.SetParent(go.transform, false); model.transform.localPosition = world.center; model.transform.localScale = size;
        model.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        Item.Define(go, id, cost, model.GetComponent<MeshFilter>().sharedMesh); item.SetColliders(new Collider[] { world }, pickUp);
        return go;
    }
    internal static Item Plain(string name, byte id, int cost) { Body(name, out var item, typeof(Item), id, cost, new Vector3(.3f, .3f, .3f)); return item; }
    internal static Creature Creature<T>(string name, byte id, int hp, BossType boss) where T : Creature { Body(name, out var item, typeof(T), id, 0, new Vector3(.5f, .4f, .5f)); ((Creature)item).Define(hp, boss); return (Creature)item; }
    static AudioSequence Sequence(string name, params float[] timers) => new AudioSequence { Steps = timers.Select(t => new AudioSequenceStep { Timer = t, Clip = AudioClip.Create(name, 441, 1, 44100, false) }).ToArray() };
    static T Child<T>(Transform parent, string name) where T : Component { var go = new GameObject(name); go.transform.SetParent(parent, false); return go.AddComponent<T>(); }
    /// <summary>A weapon with a mesh under each hand holder, two sights, a barrel with a fire point and flash, a laser, and a Reload clip when reload is above 0.</summary>
    internal static Weapon Weapon(string name, byte id, int cost, int damage, int pellets, int magazine, int extended, bool sniperUi, float reload, int[] upgrades) {
        var go = Body(name, out var item, typeof(Weapon), id, cost, new Vector3(.1f, .2f, .6f)); var weapon = (Weapon)item;
        Transform model = go.transform.Find("Model"), outOfHand = new GameObject("OutOfHand").transform, inHand = new GameObject("InHand").transform;
        outOfHand.SetParent(go.transform, false); inHand.SetParent(go.transform, false); model.SetParent(outOfHand, false);
        var handModel = UnityEngine.Object.Instantiate(model.gameObject, inHand, false); handModel.name = "Model";
        var sights = new List<Sight> { Child<Sight>(go.transform, "Iron Sight"), Child<Sight>(go.transform, "Red Dot") };
        var barrel = Child<BarrelAttachment>(go.transform, "Barrel"); barrel.FirePoint = new GameObject("FirePoint").transform; barrel.FirePoint.SetParent(barrel.transform, false); barrel.FirePoint.localPosition = new Vector3(0, .1f, .35f);
        barrel.FireParticle = Child<ParticleSystem>(barrel.transform, "Muzzle Flash"); barrel.FireSound = name.ToLowerInvariant() + "_fire"; barrel.FireSoundCount = 3; barrel.UseMediumSoundDistance = !sniperUi;
        var laser = Child<LaserSight>(go.transform, "Laser"); laser.gameObject.SetActive(false);
        var attachments = go.AddComponent<Attachments>(); attachments.UseSniperUi = sniperUi;
        attachments.Define(magazine, extended, upgrades?.Select(d => new BulletUpgrade { Damage = d }).ToArray(), sights, new List<BarrelAttachment> { barrel }, laser);
        weapon.Define(new WeaponInfo { ProjectileDamage = damage }, pellets, Sequence(name + " fire", 0), Sequence(name + " reload", 0, .4f));
        weapon.SetHolders(outOfHand.gameObject, inHand.gameObject, new List<Renderer> { model.GetComponent<Renderer>(), handModel.GetComponent<Renderer>() });
        weapon.SkinPreset = new SkinPreset(); weapon.SkinPreset.Skins.Add(new ItemSkin { Tint = Color.white }); weapon.SkinPreset.Skins.Add(new ItemSkin { Tint = Color.red });
        if (reload > 0) { var animation = go.AddComponent<Animation>(); animation.AddClip(new AnimationClip { name = "Reload", length = reload }, "Reload"); animation.AddClip(new AnimationClip { name = "Fire", length = .1f }, "Fire"); weapon.SetAnimation(animation); }
        return weapon;
    }
}
