/*
 * Adds a turret kit item to the game and ties it into existing systems through Harmony patches. A
 * money helper charges and credits players, using a per-player wallet type when one can be found
 * by name and the game's shared MoneyManager otherwise. Kit items get a custom name, a save
 * priority, exemption from far-away cleanup, and a custom inventory icon with a live gun preview.
 * While a kit is deployed it cannot be picked up, destroyed or physically simulated, and player
 * input and camera stay blocked while the plugin's panel is open. A JSON codec for public fields,
 * a WAV loader for the target sound, and three broadcast structs with JSON payloads complete the
 * file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace PELSAZA;

/// <summary>
/// Each call looks up its target by reflection, so the wallet type and money methods are not cached
/// between calls.
/// </summary>
internal static class Wallet {
    /// <summary>
    /// Looked up again on every access, first by type name and then with an assembly-qualified
    /// name; null sends every caller down the shared-money path.
    /// </summary>
    private static Type WalletType => AccessTools.TypeByName("NoSharedMoney.Wallets") ??
                                      Type.GetType("NoSharedMoney.Wallets, NoSharedMoney", false);
    /// <summary>
    /// Prefers an exact (int, Player) overload. Otherwise it takes the first static method with
    /// that name whose first two parameters are int and Player, and fills each extra parameter with
    /// its default. For a method taking (int, Player, bool flag = true), args become {amount,
    /// player, true}.
    /// </summary>
    private static void ChangeSharedMoney(string methodName, Player player, int amount) {
        var method = AccessTools.Method(typeof(MoneyManager), methodName,
            new[] { typeof(int), typeof(Player) });
        if (method != null) {
            method.Invoke(null, new object[] { amount, player });
            return;
        }

        method = typeof(MoneyManager).GetMethods()
            .FirstOrDefault(m => m.IsStatic && m.Name == methodName &&
                                 m.GetParameters().Length >= 2 &&
                                 m.GetParameters()[0].ParameterType == typeof(int) &&
                                 m.GetParameters()[1].ParameterType == typeof(Player));
        // Neither Credit nor Charge catches this, so a missing method reaches their caller as an
        // exception.
        if (method == null) throw new MissingMethodException("MoneyManager." + methodName);
        var parameters = method.GetParameters();
        var args = new object[parameters.Length];
        args[0] = amount;
        args[1] = player;
        // A parameter without a declared default gets a fresh instance of its type, which for
        // value types such as bool or int is false or 0.
        for (int i = 2; i < args.Length; i++)
            args[i] = parameters[i].HasDefaultValue
                ? parameters[i].DefaultValue
                : Activator.CreateInstance(parameters[i].ParameterType);
        method.Invoke(null, args);
    }
    /// <summary>
    /// A negative cost is refused, so a negative charge can never add money. A wallet balance of 50
    /// against a cost of 50 passes because the comparison is &gt;=.
    /// </summary>
    public static bool CanAfford(Player p, int cost) {
        if (cost < 0) return false;
        var walletType = WalletType;
        if (walletType != null)
            return (int)AccessTools.Method(walletType, "Get", new[] { typeof(Player) })
                .Invoke(null, new object[] { p }) >= cost;
        // Without a wallet type this needs a live MoneyManager instance, even though the balance
        // is read through a static member.
        return MoneyManager.Instance != null && MoneyManager.Money >= cost;
    }
    /// <summary>
    /// The amount's sign is not checked here, unlike in CanAfford.
    /// </summary>
    public static void Credit(Player p, int amount) {
        var walletType = WalletType;
        if (walletType != null)
            AccessTools.Method(walletType, "Add", new[] { typeof(Player), typeof(int) })
                .Invoke(null, new object[] { p, amount });
        else ChangeSharedMoney("AddMoney", p, amount);
    }
    /// <summary>
    /// Returns false without touching any balance when the player cannot afford the cost. The check
    /// and the deduction are separate reflective calls.
    /// </summary>
    public static bool Charge(Player p, int cost) {
        if (!CanAfford(p, cost)) return false;
        var walletType = WalletType;
        if (walletType != null)
            AccessTools.Method(walletType, "Remove", new[] { typeof(Player), typeof(int) })
                .Invoke(null, new object[] { p, cost });
        else ChangeSharedMoney("RemoveMoney", p, cost);
        return true;
    }
}

/// <summary>
/// A failure is logged instead of thrown, so an exception in Kit.Register does not propagate out of
/// GameInfo.Awake.
/// </summary>
[HarmonyPatch(typeof(GameInfo), "Awake")] internal static class RegisterKit {
    private static void Postfix() {
        try { Kit.Register(); } catch (Exception e) { Plugin.Log("Kit registration deferred: " + e.Message); }
    }
}
[HarmonyPatch(typeof(Item), "GetName")] internal static class KitName {
    /// <summary>
    /// Returning false skips the game's GetName. A kit with no plugin or no matching record still
    /// shows the generic kit name.
    /// </summary>
    private static bool Prefix(Item __instance, ref string __result) {
        if (!Kit.Is(__instance)) return true;
        var data = Plugin.Instance == null ? null : Plugin.Instance.Find(Kit.Serial(__instance));
        __result = data == null ? "Turret Mod Kit" : data.DisplayName;
        return false;
    }
}
[HarmonyPatch(typeof(Item), "SetSyncedHolder")] internal static class KitPickup {
    /// <summary>
    /// The holder change is vetoed only for a kit that has a record and is either deployed or owned
    /// by a different SteamID. A kit with no record can be taken by anyone.
    /// </summary>
    private static bool Prefix(Item __instance, Player newHolder) {
        if (!Kit.Is(__instance) || newHolder == null || Plugin.Instance == null) return true;
        var data = Plugin.Instance.Find(Kit.Serial(__instance));
        return data == null || !data.deployed && data.owner == newHolder.SteamID;
    }
    /// <summary>
    /// Runs after the holder change, so a kit that now has a holder is no longer counted as
    /// deployed.
    /// </summary>
    private static void Postfix(Item __instance) {
        if (!Kit.Is(__instance) || __instance.SyncedHolder == null || Plugin.Instance == null) return;
        var data = Plugin.Instance.Find(Kit.Serial(__instance));
        if (data != null) data.deployed = false;
    }
}

[HarmonyPatch(typeof(SaveManager), "SaveServer")] internal static class SaveTurrets {
    private static void Postfix() {
        // Runs after the server save so turret records are persisted whenever the game saves.
        if (Plugin.Instance != null) Plugin.Instance.Persist();
    }
}
[HarmonyPatch(typeof(SaveManager), "GetWorldItemSavePriority")] internal static class SaveKitPriority {
    /// <summary>
    /// Every kit gets priority 0, and the game's own priority logic is skipped for kits.
    /// </summary>
    private static bool Prefix(Item item, ref int __result) {
        if (!Kit.Is(item)) return true;
        __result = 0;
        return false;
    }
}
[HarmonyPatch(typeof(ItemManager), "RemoveItemsFarAwar")] internal static class KeepIslandTurrets {
    /// <summary>
    /// Kits are taken out of the removal list before the original method processes it, so
    /// distance-based cleanup never removes them.
    /// </summary>
    private static void Prefix(List<Item> toRemove) {
        toRemove.RemoveAll(item => Kit.Is(item));
    }
}

[HarmonyPatch(typeof(Player), "get_BlockInputs")] internal static class BlockInput {
    private static void Postfix(Player __instance, ref bool __result) {
        // Only the local player's BlockInputs is forced true while the panel is open, so other
        // players' values pass through unchanged.
        if (Plugin.Instance != null && Plugin.Instance.Open && __instance == Player.LocalPlayer) __result = true;
    }
}
[HarmonyPatch]
internal static class BlockCamera {
    /// <summary>
    /// Harmony applies the Prefix below to each PlayerCamera method returned here.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
        foreach (var name in new[] { "MouseClick", "MouseInput", "ControllerRotation", "ApplyAimAssist" })
            yield return AccessTools.Method(typeof(PlayerCamera), name);
    }
    /// <summary>
    /// Skips mouse, controller and aim-assist camera handling while the panel is open.
    /// </summary>
    private static bool Prefix() {
        return Plugin.Instance == null || !Plugin.Instance.Open;
    }
}
[HarmonyPatch(typeof(PauseManager), "PauseInput")] internal static class ClosePanel {
    /// <summary>
    /// While the panel is open the pause input is always swallowed, but it closes the panel only in
    /// the performed phase, so one key press does not toggle it several times.
    /// </summary>
    private static bool Prefix(InputAction.CallbackContext context) {
        if (Plugin.Instance == null || !Plugin.Instance.Open) return true;
        if (context.performed) Plugin.Instance.Toggle(false);
        return false;
    }
}

/// <summary>
/// Shows a kit's inventory slot with the turret icon as a background and a live gun model in front
/// of it. Restore undoes everything Apply set up.
/// </summary>
public sealed class SlotIcon : MonoBehaviour {
    /// <summary>
    /// Shared by all slots and loaded once. It stays null, and loading is retried, while the
    /// embedded PNG cannot be found.
    /// </summary>
    private static Texture2D icon;
    private InventorySlot slot;
    private RawImage image;
    private RawImage baseImage;
    private MeshFilter filter;
    private Renderer previewRenderer;
    private bool previousRendererEnabled;
    private GameObject gunPreview;
    private Texture previous;
    private Rect previousUV;
    private Color previousColor;
    private bool applied;
    /// <summary>
    /// int.MinValue forces the next RefreshWeapon to rebuild. It differs from -1, which means the
    /// item has no KitVisual.
    /// </summary>
    private int signature = int.MinValue;
    /// <summary>
    /// Does nothing unless Apply got as far as saving the originals, so calling it on an untouched
    /// slot is harmless.
    /// </summary>
    public void Restore() {
        if (!applied || image == null) return;
        image.texture = previous;
        image.uvRect = previousUV;
        image.color = previousColor;
        if (baseImage != null) Destroy(baseImage.gameObject);
        if (gunPreview != null) Destroy(gunPreview);
        if (previewRenderer != null) previewRenderer.enabled = previousRendererEnabled;
        baseImage = null;
        gunPreview = null;
        signature = int.MinValue;
        applied = false;
    }
    private static void Stretch(RectTransform rect) {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
    }
    private void EnsureIcon() {
        if (icon != null) return;
        using (var s = typeof(SlotIcon).Assembly.GetManifestResourceStream("PELSAZA.turret-icon.png")) {
            if (s == null) return;
            using (var bytes = new MemoryStream()) {
                s.CopyTo(bytes);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's own
                // dimensions.
                icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(icon, bytes.ToArray());
                icon.wrapMode = TextureWrapMode.Clamp;
            }
        }
    }
    /// <summary>
    /// The image, mesh filter and renderer come from private InventorySlot fields. The originals
    /// are captured and the background is created only on the first successful call; later calls
    /// just refresh the gun.
    /// </summary>
    public void Apply(InventorySlot target) {
        slot = target;
        if (!Kit.Is(slot.Item)) return;
        EnsureIcon();
        if (icon == null) return;
        image = (RawImage)AccessTools.Field(typeof(InventorySlot), "_itemImage").GetValue(slot);
        if (image == null) return;
        filter = (MeshFilter)AccessTools.Field(typeof(InventorySlot), "_filter").GetValue(slot);
        previewRenderer = (Renderer)AccessTools.Field(typeof(InventorySlot), "_renderer").GetValue(slot);
        if (!applied) {
            previous = image.texture;
            previousUV = image.uvRect;
            previousColor = image.color;
            // A missing renderer is recorded as enabled, so Restore has nothing to turn back off.
            previousRendererEnabled = previewRenderer == null || previewRenderer.enabled;
            var background = new GameObject("PELSAZA turret icon background",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            background.transform.SetParent(image.transform.parent, false);
            // Taking the image's sibling index moves the image one place later, so the background
            // is drawn behind the slot's own image.
            background.transform.SetSiblingIndex(image.transform.GetSiblingIndex());
            baseImage = background.GetComponent<RawImage>();
            Stretch(baseImage.rectTransform);
            baseImage.texture = icon;
            baseImage.uvRect = new Rect(0, 0, 1, 1);
            baseImage.color = Color.white;
            baseImage.raycastTarget = false;
            image.texture = previous;
            image.uvRect = previousUV;
            image.color = Color.white;
            applied = true;
        }
        RefreshWeapon();
    }
    /// <summary>
    /// Polls every frame because the kit's gun can change while the slot keeps the same item.
    /// </summary>
    private void LateUpdate() {
        if (applied && slot != null && Kit.Is(slot.Item)) RefreshWeapon();
    }
    /// <summary>
    /// Rebuilds only when the visual's signature changes. A kit without KitVisual gives -1: the
    /// first pass clears the mesh and makes the image clear, and later passes return early.
    /// </summary>
    private void RefreshWeapon() {
        if (slot == null || filter == null) return;
        var visual = slot.Item == null ? null : slot.Item.GetComponent<KitVisual>();
        int currentSignature = visual == null ? -1 : visual.InventoryGunSignature;
        if (currentSignature == signature) return;
        signature = currentSignature;
        if (gunPreview != null) Destroy(gunPreview);
        gunPreview = null;
        // The slot's own mesh preview is emptied and its renderer hidden, so only the gun preview
        // and background remain visible.
        filter.mesh = null;
        if (previewRenderer != null) previewRenderer.enabled = false;
        if (currentSignature >= 0 && visual != null)
            gunPreview = visual.CreateInventoryGunPreview(filter.transform);
        // The visual may mount the gun later in this frame; try again until the preview exists.
        if (gunPreview == null && currentSignature >= 0) signature = int.MinValue;
        // With no gun preview the slot image becomes fully transparent, leaving just the turret
        // background.
        image.color = gunPreview == null ? Color.clear : Color.white;
    }
}
[HarmonyPatch(typeof(InventorySlot), "SetItem")] internal static class InventoryIcon {
    /// <summary>
    /// Restores only when the slot receives a different item, so setting the same kit again keeps
    /// the overlay.
    /// </summary>
    private static void Prefix(InventorySlot __instance, Item item) {
        if (__instance.Item != item) {
            var old = __instance.GetComponent<SlotIcon>();
            if (old != null) old.Restore();
        }
    }
    /// <summary>
    /// The component is added lazily, at most once per slot, and reapplied on every SetItem for a
    /// kit.
    /// </summary>
    private static void Postfix(InventorySlot __instance) {
        if (!Kit.Is(__instance.Item)) return;
        var controller = __instance.GetComponent<SlotIcon>();
        if (controller == null) controller = __instance.gameObject.AddComponent<SlotIcon>();
        controller.Apply(__instance);
    }
}

[HarmonyPatch(typeof(PlayerHolding), "PickUpInput")] internal static class HoldInsteadOfTap {
    /// <summary>
    /// Cancels the game's tap pickup whenever the plugin wants the interact input for itself.
    /// </summary>
    private static bool Prefix() {
        return Plugin.Instance == null || !Plugin.Instance.CapturesInteract();
    }
}

[HarmonyPatch(typeof(Item), "PickUp")] internal static class NoDirectDeployedPickup {
    private static bool Prefix(Item __instance, bool calledFromLocal, bool sendToServer) {
        // Blocks only pickups started locally or sent to the server; a call with both flags false
        // still runs for a deployed item.
        return !(calledFromLocal || sendToServer) || !Plugin.IsDeployed(__instance);
    }
}
[HarmonyPatch(typeof(Item), "PickUp")] internal static class RecallKeepsHeldItem {
    /// <summary>
    /// For a non-local pickup of a kit stored outside the current slot, it remembers what the
    /// player was holding. Harmony passes that value to the Postfix through __state.
    /// </summary>
    private static void Prefix(Item __instance, Player player, bool calledFromLocal, out Item __state) {
        __state = Kit.Is(__instance) && !calledFromLocal &&
            player.Inventory._items.Any(e => e.Value == __instance && e.Key != player.Inventory._syncedCurSlot.Value)
            ? player.Holding.HeldItem : null;
    }
    /// <summary>
    /// The condition is checked again after the pickup. If it still holds, the kit goes back into
    /// the inventory, and the remembered item is held again if this player still owns it. Otherwise
    /// a kit left in the hands is dropped and the hands are cleared.
    /// </summary>
    private static void Postfix(Item __instance, Player player, bool calledFromLocal, Item __state) {
        if (!Kit.Is(__instance) || calledFromLocal ||
            !player.Inventory._items.Any(e => e.Value == __instance && e.Key != player.Inventory._syncedCurSlot.Value)) return;
        __instance.PutInInventory();
        if (__state != null && __state != __instance && __state.SyncedHolder == player) {
            __state.SpawnFromInventory();
            player.Holding.PickUpItem(__state, false);
        } else if (player.Holding.HeldItem == __instance) {
            player.Hands.DropItem(true, __instance);
            player.Holding.SetHeldItem(null);
        }
    }
}
[HarmonyPatch(typeof(Item), "get_CanPickUp")] internal static class DeployedPickupPrompt {
    private static void Postfix(Item __instance, ref bool __result) {
        // Hides the pickup prompt for deployed kits, matching the blocked pickup above.
        if (Plugin.IsDeployed(__instance)) __result = false;
    }
}
[HarmonyPatch(typeof(Item), "DestroyItem")] internal static class ProtectDeployedTurret {
    /// <summary>
    /// Skipping DestroyItem keeps a deployed turret alive through any game path that would destroy
    /// the item.
    /// </summary>
    private static bool Prefix(Item __instance) { return !Plugin.IsDeployed(__instance); }
}
[HarmonyPatch(typeof(RigidbodySync), "SetKinematic")] internal static class AnchorDeployedTurret {
    private static void Prefix(RigidbodySync __instance, ref bool kinematic) {
        // Any attempt to make a deployed kit non-kinematic is turned into kinematic, so physics
        // never moves it.
        if (Plugin.IsDeployed(__instance.GetComponent<Item>())) kinematic = true;
    }
}
[HarmonyPatch(typeof(RigidbodySync), "StartSimulateLocal")] internal static class PreventExplosionSimulation {
    /// <summary>
    /// Deployed kits are never handed to local physics simulation.
    /// </summary>
    private static bool Prefix(RigidbodySync __instance) {
        return !Plugin.IsDeployed(__instance.GetComponent<Item>());
    }
}
[HarmonyPatch(typeof(Item), "UpdateLayer")] internal static class SolidDeployedTurret {
    /// <summary>
    /// The triple underscore makes Harmony inject the private field _disablePlayerColOnGround.
    /// Clearing it keeps players colliding with a deployed turret.
    /// </summary>
    private static void Prefix(Item __instance, ref bool ____disablePlayerColOnGround) {
        if (Plugin.IsDeployed(__instance)) ____disablePlayerColOnGround = false;
    }
}

/// <summary>
/// Only public instance fields without [NonSerialized] are written or read, and properties are
/// ignored. No type names are emitted, collections are replaced rather than merged, and nesting is
/// limited to 32 levels.
/// </summary>
public static class Codec {
    private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings {
        ContractResolver = new Fields(),
        TypeNameHandling = TypeNameHandling.None,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        MaxDepth = 32,
    };
    private sealed class Fields : DefaultContractResolver {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization mode) {
            return type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => !f.IsNotSerialized)
                .Select(f => CreateProperty(f, MemberSerialization.Fields))
                .ToList();
        }
    }
    public static string ToJson(object value, bool pretty = false) {
        return JsonConvert.SerializeObject(value,
            pretty ? Formatting.Indented : Formatting.None, Settings);
    }
    public static T FromJson<T>(string json) {
        return JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
/// <summary>
/// attempted is set before parsing, so a broken resource is tried and logged only once and later
/// calls play nothing.
/// </summary>
public static class TargetSound {
    private static AudioClip clip;
    private static bool attempted;
    public static void Play(Vector3 position) {
        if (!attempted) Load();
        if (clip != null) AudioSource.PlayClipAtPoint(clip, position, 0.85f);
    }
    private static void Load() {
        attempted = true;
        try {
            using (var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PELSAZA.target-acquired.wav"))
            using (var r = new BinaryReader(stream)) {
                if (stream == null || new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF audio data.");
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Target sound is not WAV.");
                int channels = 0, sampleRate = 0, bits = 0;
                byte[] pcm = null;
                // Each chunk needs an 8-byte header of id and size; a shorter tail ends the loop.
                while (stream.Position + 8 <= stream.Length) {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    // Chunks are padded to even length, so a 7-byte chunk advances 8 bytes past
                    // its header.
                    long next = stream.Position + size + (size & 1);
                    if (id == "fmt ") {
                        short format = r.ReadInt16();
                        channels = r.ReadInt16();
                        sampleRate = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        bits = r.ReadInt16();
                        if (format != 1) throw new InvalidDataException("Target sound must use PCM.");
                    } else if (id == "data") pcm = r.ReadBytes(size);
                    // Clamping to the stream length ends the loop cleanly when a chunk claims more
                    // bytes than remain.
                    stream.Position = Math.Min(next, stream.Length);
                }
                // Only 16-bit PCM with a data chunk and positive channel count and sample rate is
                // accepted.
                if (pcm == null || channels < 1 || sampleRate < 1 || bits != 16)
                    throw new InvalidDataException("Unsupported target sound format.");
                var samples = new float[pcm.Length / 2];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
                // Clip length is in frames: 2000 bytes of stereo data give 1000 samples, which is
                // 500 frames.
                clip = AudioClip.Create("Turret target acquired", samples.Length / channels, channels, sampleRate, false);
                clip.SetData(samples, 0);
            }
        } catch (Exception e) {
            Plugin.Log("Target sound could not load: " + e.Message);
        }
    }
}
public enum GunClass { Shotgun, Pistol, SMG, Rifle, Sniper }
/// <summary>
/// Each of the three FishNet broadcasts carries a single JSON string as its payload.
/// </summary>
public struct StateMessage : IBroadcast { public string json; }
public struct RequestMessage : IBroadcast { public string json; }
public struct ReplyMessage : IBroadcast { public string json; }
