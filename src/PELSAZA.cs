/*
 * Holds the turret economy and combat-scaling formulas, the serializable turret, world, save and
 * network message types, a loader that turns an embedded binary glTF into a Unity mesh and
 * material, and the registration of a turret kit item cloned from an existing game item. Rules is
 * pure arithmetic that clamps its level and tier inputs. GlbModel.Create reads the container
 * chunks and hands them to Build, which reads the accessors and converts the geometry.
 * Kit.Register must run once the network manager exists and the game's item table is filled; until
 * then it returns without doing anything.
 */
using BepInEx;
using BepInEx.Bootstrap;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using HarmonyLib;
using UI = UnityEngine.UI;
using Input = UnityEngine.Input;

namespace PELSAZA {
    /// <summary>
    /// Stateless pricing, scaling and targeting formulas; every level passed to Growth is clamped
    /// to 0..MaxLevel, so out-of-range levels never grow values past level 10.
    /// </summary>
    public static class Rules {
        public const int KitPrice = 5000;
        public const int FishPrice = 20000;
        public const int BossPrice = 100000;
        public const int MaxLevel = 10;
        public const float ManagementRange = 12f;

        public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Accepts any surface whose normal has even a slight upward component (y at least 0.02),
        /// so floors and slopes pass while ceilings, undersides, overhangs and NaN normals fail.
        /// </summary>
        public static bool SurfaceAllowed(float normalY) { return Finite(normalY) && normalY >= .02f; }
        public static bool CanRecall(bool freeSlot, bool emptyHands) { return freeSlot || emptyHands; }
        public static bool NeedsWeaponPurchase(int currentWeaponId, int requestedWeaponId) { return currentWeaponId != requestedWeaponId; }
        static int Level(int level) { return Math.Min(MaxLevel, Math.Max(0, level)); }
        /// <summary>
        /// Compounds the rate per clamped level; rate .10 at level 10 gives 1.1^10, about 2.594,
        /// and level 15 gives the same.
        /// </summary>
        static double Growth(double rate, int level) { return Math.Pow(1d + rate, Level(level)); }
        /// <summary>
        /// The baseline is floored at 0.01 seconds, so a zero or negative baseline still yields a
        /// positive time.
        /// </summary>
        public static float ReloadSeconds(float baseline, int upgrades) { return (float)(Math.Max(.01f, baseline) / Growth(.10, upgrades)); }
        /// <summary>
        /// Trims first, then drops control characters and both angle brackets; null gives an empty
        /// string.
        /// </summary>
        public static string CleanName(string value) {
            if (value == null) return "";
            var builder = new StringBuilder();
            string text = value.Trim();
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                builder.Append(c);
                // The cap counts kept characters, so dropped characters do not use up any of the
                // 32.
                if (builder.Length == 32) break;
            }
            return builder.ToString();
        }
        /// <summary>
        /// NaN and infinite distances fail because they are not finite.
        /// </summary>
        public static bool InManagementRange(float distance) { return Finite(distance) && distance <= ManagementRange; }

        /// <summary>
        /// Price doubles with each owned turret, with the exponent clamped to 0..7: 3 owned costs
        /// 5000*8 = 40000, and 7 or more owned cost 640000.
        /// </summary>
        public static int TurretPrice(int ownedTurrets) { return KitPrice * (1 << Math.Min(7, Math.Max(0, ownedTurrets))); }
        /// <summary>
        /// Cost to go from this level to the next: level 0 costs 1500 and level 9 costs 15000;
        /// levels outside 0..9 return 0, so maxed turrets have nothing to buy.
        /// </summary>
        public static int UpgradePrice(int level) { return level < 0 || level >= MaxLevel ? 0 : 1500 * (level + 1); }
        /// <summary>
        /// Tier 0 pays FishPrice to reach tier 1, and tier 1 pays BossPrice to reach tier 2; any
        /// other tier returns 0.
        /// </summary>
        public static int TierPrice(int tier) { return tier == 1 ? BossPrice : tier == 0 ? FishPrice : 0; }
        public static int UpgradeInvestment(int level) {
            int total = 0;
            // Sums the price of every level below the clamped target: level 3 gives 1500+3000+4500
            // = 9000, and level 10 gives 1500*55 = 82500.
            for (int requested = Math.Min(MaxLevel, Math.Max(0, level)), i = 0; i < requested; i++) total += UpgradePrice(i);
            return total;
        }
        /// <summary>
        /// Cumulative counterpart of TierPrice: tier 1 has paid 20000, tier 2 or higher has paid
        /// 120000, and zero or negative tiers have paid nothing.
        /// </summary>
        public static int TierInvestment(int tier) { return tier == 1 ? FishPrice : tier > 0 ? FishPrice + BossPrice : 0; }
        /// <summary>
        /// Refunds half of the total spent, with the purchase price floored at KitPrice and integer
        /// division truncating: purchase 10000, level 3, tier 1 gives (10000+9000+20000)/2 = 19500.
        /// </summary>
        public static int ResaleValue(int purchasePrice, int level, int tier) { return (Math.Max(KitPrice, purchasePrice) + UpgradeInvestment(level) + TierInvestment(tier)) / 2; }
        public static int ResaleValue(int level, int tier) { return ResaleValue(KitPrice, level, tier); }

        /// <summary>
        /// Tests substrings of the lowercased name in a fixed order, so a name matching several
        /// groups takes the first one, for example "sniper shotgun" is a Sniper; anything unmatched
        /// is a Rifle.
        /// </summary>
        public static GunClass Classify(string name) {
            string n = name.ToLowerInvariant();
            if (n.Contains("snip") || n.Contains("awp") || n.Contains("scout")) return GunClass.Sniper;
            if (n.Contains("shot") || n.Contains("blunder")) return GunClass.Shotgun;
            if (n.Contains("smg") || n.Contains("uzi") || n.Contains("submachine") || n.Contains("mp5") || n.Contains("p90")) return GunClass.SMG;
            if (n.Contains("pistol") || n.Contains("revol") || n.Contains("handgun") || n.Contains("glock") || n.Contains("deagle") || n.Contains("desert eagle")) return GunClass.Pistol;
            return GunClass.Rifle;
        }
        /// <summary>
        /// Each per-class table has five entries indexed by the enum's numeric value; the radius
        /// grows 5% per level, about 1.63 times at level 10.
        /// </summary>
        public static float Radius(GunClass gun, int level) { return (float)(new[] { 25f, 45f, 55f, 75f, 120f }[(int)gun] * Growth(.05, level)); }
        /// <summary>
        /// Reload and the firing interval below both shrink by 10% compounded per level, so level
        /// 10 divides them by about 2.594.
        /// </summary>
        public static float Reload(GunClass gun, int level) { return (float)(new[] { 3f, 2.4f, 2.8f, 3f, 3.5f }[(int)gun] / Growth(.10, level)); }
        public static float Interval(GunClass gun, int level) { return (float)(new[] { 1.1f, .4f, .16f, .22f, 1.6f }[(int)gun] / Growth(.10, level)); }
        public static int Magazine(GunClass gun) { return new[] { 2, 12, 25, 20, 5 }[(int)gun]; }
        /// <summary>
        /// Rounds the scaled damage and never returns less than 1: damage 10 at level 10 becomes
        /// 25.94, so 26.
        /// </summary>
        public static int Damage(int damage, int level) { return Math.Max(1, (int)Math.Round(damage * Growth(.10, level))); }
        /// <summary>
        /// Rises linearly from 0.85 at level 0 to 1.0 at level 10.
        /// </summary>
        public static float Accuracy(int level) { return .85f + Math.Min(MaxLevel, Math.Max(0, level)) * .015f; }
        /// <summary>
        /// Narrows from 3 at level 0 to 0.3 at level 10.
        /// </summary>
        public static float AccuracyCone(int level) { return 3f - Math.Min(MaxLevel, Math.Max(0, level)) * .27f; }

        /// <summary>
        /// Dead or held creatures never qualify. Bosses need tier 2 or above. A non-boss seagull
        /// qualifies at any tier, and a non-boss fish needs tier 1. An albatross flag alone only
        /// qualifies when boss is also true.
        /// </summary>
        public static bool Eligible(int tier, bool seagull, bool fish, bool boss, bool dead, bool held, bool albatross = false) {
            return !dead && !held && (seagull || fish || albatross)
                && (boss ? tier >= 2 : seagull || (tier >= 1 && fish));
        }
    }

    /// <summary>
    /// Persisted turret state. The NonSerialized fields hold runtime firing and lock-on state that
    /// is left out of serialization and starts from defaults after loading.
    /// </summary>
    [Serializable]
    public sealed class TurretData {
        [NonSerialized] public float nextShot;
        [NonSerialized] public bool reloading;
        [NonSerialized] public Creature lockedTarget;
        [NonSerialized] public float lockUntil;
        public int serial, level, tier, ammo, shots, reloads, acquisition, purchasePrice;
        public ulong owner;
        public string ownerName;
        public string customName;
        /// <summary>
        /// A null or empty custom name falls back to the serial number, such as "Turret #7".
        /// </summary>
        public string DisplayName { get { return string.IsNullOrEmpty(customName) ? "Turret #" + serial : customName; } }
        public bool deployed, available = true, friendlyFire, acquiring, hasTarget;
        public string combatStatus = "Not deployed";
        public Vector3 position, aim, shotAim, surfaceNormal = Vector3.up;
        public float yaw;
        /// <summary>
        /// Applies the yaw about the local up axis, then tilts up onto the surface normal; a normal
        /// with squared length of 0.01 or less is replaced by straight up.
        /// </summary>
        public Quaternion BaseRotation { get { return Quaternion.FromToRotation(Vector3.up, surfaceNormal.sqrMagnitude > .01f ? surfaceNormal : Vector3.up) * Quaternion.Euler(0, yaw, 0); } }
        public SavedItem weapon;
    }
    [Serializable] public sealed class WorldData { public string name; public List<TurretData> turrets = new(); public List<int> retired = new(); }
    [Serializable] public sealed class SaveData { public int version = 1, nextSerial = 1; public List<WorldData> worlds = new(); }
    /// <summary>
    /// The protocol number defaults to 3, as in Snapshot, so both message kinds carry the same
    /// version.
    /// </summary>
    [Serializable] public sealed class Command { public int protocol = 3, sequence, serial, argument; public string action, text; public Vector3 position, normal; }
    [Serializable] public sealed class Snapshot { public int protocol = 3; public string world; public List<TurretData> turrets = new(); }
    [Serializable] public sealed class Reply { public int sequence, serial; public string message; }
    /// <summary>
    /// Stats of one weapon usable by a turret, taken together with the per-item state held in
    /// SavedItem.
    /// </summary>
    public sealed class Gun { public Weapon prefab; public string name; public GunClass kind; public int damage, price, magazine, extendedMagazine; public int[] ammoDamages; public float reload;
        /// <summary>
        /// Uses the extended magazine size only when the state exists and has the extended-magazine
        /// flag.
        /// </summary>
        public int Magazine(SavedItem state) { return state != null && state.ExtendedMag ? extendedMagazine : magazine; }
        /// <summary>
        /// Uses the damage for the item's ammo type when that index falls inside ammoDamages; a
        /// null state counts as ammo type 0, and a missing table or out-of-range index falls back
        /// to the base damage.
        /// </summary>
        public int Damage(SavedItem state) { int ammo = state == null ? 0 : state.AmmoType; return ammoDamages != null && ammo >= 0 && ammo < ammoDamages.Length ? ammoDamages[ammo] : damage; }
    }

    /// <summary>
    /// Minimal reader for the embedded turret base model in the binary glTF container; it only
    /// reads what the turret base needs.
    /// </summary>
    internal static class GlbModel {
        /// <summary>
        /// Chunk type tags compared against each chunk header; chunks of any other type are read
        /// and skipped.
        /// </summary>
        const uint JsonChunk = 0x4E4F534A, BinaryChunk = 0x004E4942;
        /// <summary>
        /// Height of the model's top once the lowest vertex sits at y = 0; Kit sizes its colliders
        /// from it.
        /// </summary>
        public const float TopHeight = .99f;

        public static Transform Create(Transform parent) {
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("PELSAZA.turret-base.glb")) {
                if (resource == null) throw new InvalidOperationException("Embedded turret base model is missing.");
                using (var reader = new BinaryReader(resource)) {
                    // Checks the header magic and the container version 2 before trusting the
                    // declared total length.
                    if (reader.ReadUInt32() != 0x46546C67u || reader.ReadUInt32() != 2u) throw new InvalidDataException("Turret base is not a glTF 2.0 binary model.");
                    uint totalLength = reader.ReadUInt32();
                    string json = null;
                    byte[] binary = null;
                    // Each chunk is a length, a type and then the payload; reading continues until
                    // the stream position reaches the length declared in the header.
                    while (resource.Position < totalLength) {
                        int length = reader.ReadInt32();
                        uint type = reader.ReadUInt32();
                        byte[] chunk = reader.ReadBytes(length);
                        // Trailing padding and whitespace are trimmed so the JSON parser does not
                        // see them.
                        if (type == JsonChunk) json = Encoding.UTF8.GetString(chunk).TrimEnd('\0', ' ', '\t', '\r', '\n');
                        else if (type == BinaryChunk) binary = chunk;
                    }
                    if (json == null || binary == null) throw new InvalidDataException("Turret base GLB is missing JSON or mesh data.");
                    return Build(parent, JObject.Parse(json), binary);
                }
            }
        }

        static Transform Build(Transform parent, JObject gltf, byte[] binary) {
            // Only the first primitive of the first mesh is used; further meshes or primitives are
            // ignored.
            JObject primitive = (JObject)gltf["meshes"][0]["primitives"][0];
            JObject attributes = (JObject)primitive["attributes"];
            Vector3[] vertices = ReadVec3(gltf, binary, (int)attributes["POSITION"]);
            Vector3[] normals = ReadVec3(gltf, binary, (int)attributes["NORMAL"]);
            Vector2[] uvs = ReadVec2(gltf, binary, (int)attributes["TEXCOORD_0"]);
            int[] triangleVertices = ReadIndices(gltf, binary, (int)primitive["indices"]);

            // The centre is the average of all vertices, not the bounding-box centre; Mathf.Max
            // keeps a mesh with no vertices from dividing by zero.
            float minimumY = float.MaxValue;
            Vector3 center = Vector3.zero;
            for (int i = 0; i < vertices.Length; i++) { center += vertices[i]; if (vertices[i].y < minimumY) minimumY = vertices[i].y; }
            center /= Mathf.Max(1, vertices.Length);
            // The GLB is centred, scaled, transformed to Unity's left-handed space,
            // and its lowest point is moved to the origin.
            for (int i = 0; i < vertices.Length; i++) vertices[i] = new Vector3((vertices[i].x - center.x) * .675f, (vertices[i].y - minimumY) * .675f, -(vertices[i].z - center.z) * .675f);
            // The normals get the same Z mirror as the vertices so the lighting stays consistent.
            for (int i = 0; i < normals.Length; i++) normals[i] = new Vector3(normals[i].x, normals[i].y, -normals[i].z);
            // Flips V because the model and Unity put the texture origin on opposite edges.
            for (int i = 0; i < uvs.Length; i++) uvs[i].y = 1f - uvs[i].y;
            // Mirroring Z reverses triangle orientation, so the last two indices of each triangle
            // are swapped to keep faces pointing outward.
            for (int i = 0; i + 2 < triangleVertices.Length; i += 3) { int swap = triangleVertices[i + 1]; triangleVertices[i + 1] = triangleVertices[i + 2]; triangleVertices[i + 2] = swap; }

            // 32-bit indices allow more than 65535 vertices.
            var mesh = new Mesh { name = "Imported Turret Base", indexFormat = IndexFormat.UInt32, vertices = vertices, normals = normals, uv = uvs, triangles = triangleVertices };
            mesh.RecalculateBounds();

            GameObject go = new GameObject("PELSAZABase");
            go.transform.SetParent(parent, false);
            var filter = go.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
            // The lightmap indices of -1 keep the renderer from sampling any lightmap.
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = Material(gltf, binary); renderer.lightmapIndex = -1; renderer.realtimeLightmapIndex = -1;
            return go.transform;
        }

        static Material Material(JObject gltf, byte[] binary) {
            // Prefers the URP Lit shader and falls back to Standard when URP is not available.
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { name = "Imported Turret Base Material", color = Color.white };
            var images = (JArray)gltf["images"];
            if (images != null && images.Count > 0) {
                // Only the first image is used, and it must be stored in a buffer view inside the
                // binary chunk.
                int view = (int)images[0]["bufferView"];
                var bufferView = (JObject)gltf["bufferViews"][view];
                int offset = Value(bufferView, "byteOffset"), length = Value(bufferView, "byteLength");
                byte[] encoded = new byte[length];
                Buffer.BlockCopy(binary, offset, encoded, 0, length);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Imported Turret Base Texture", wrapMode = TextureWrapMode.Repeat };
                if (!ImageConversion.LoadImage(texture, encoded)) throw new InvalidDataException("Turret base texture could not be decoded.");
                material.mainTexture = texture;
                // URP Lit samples _BaseMap, while mainTexture covers the Standard shader.
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            }
            return material;
        }

        /// <summary>
        /// A missing property reads as 0, which covers omitted byte offsets and strides.
        /// </summary>
        static int Value(JObject value, string name) { var token = value[name]; return token == null ? 0 : (int)token; }
        /// <summary>
        /// The start of an accessor's data is its buffer view's offset plus its own offset within
        /// that view.
        /// </summary>
        static int Offset(JObject gltf, int accessorIndex, out JObject accessor, out JObject view) {
            accessor = (JObject)gltf["accessors"][accessorIndex]; view = (JObject)gltf["bufferViews"][(int)accessor["bufferView"]];
            return Value(view, "byteOffset") + Value(accessor, "byteOffset");
        }
        static Vector3[] ReadVec3(JObject gltf, byte[] data, int index) {
            // A stride of 0 means tightly packed data, so three floats take 12 bytes.
            int offset = Offset(gltf, index, out var accessor, out var view), count = (int)accessor["count"], stride = Value(view, "byteStride"); if (stride == 0) stride = 12;
            var values = new Vector3[count]; for (int i = 0; i < count; i++) { int o = offset + i * stride; values[i] = new Vector3(Float(data, o), Float(data, o + 4), Float(data, o + 8)); } return values;
        }
        static Vector2[] ReadVec2(JObject gltf, byte[] data, int index) {
            int offset = Offset(gltf, index, out var accessor, out var view), count = (int)accessor["count"], stride = Value(view, "byteStride"); if (stride == 0) stride = 8;
            var values = new Vector2[count]; for (int i = 0; i < count; i++) { int o = offset + i * stride; values[i] = new Vector2(Float(data, o), Float(data, o + 4)); } return values;
        }
        static int[] ReadIndices(JObject gltf, byte[] data, int index) {
            int offset = Offset(gltf, index, out var accessor, out var view), count = (int)accessor["count"], componentType = (int)accessor["componentType"];
            // Index components are 4 or 2 bytes for the two recognised component types and one
            // byte for anything else; a zero stride means tightly packed.
            int componentSize = componentType == 5125 ? 4 : componentType == 5123 ? 2 : 1, stride = Value(view, "byteStride"); if (stride == 0) stride = componentSize;
            var values = new int[count]; for (int i = 0; i < count; i++) { int o = offset + i * stride; values[i] = componentType == 5125 ? (int)BitConverter.ToUInt32(data, o) : componentType == 5123 ? BitConverter.ToUInt16(data, o) : data[o]; } return values;
        }
        static float Float(byte[] data, int offset) { return BitConverter.ToSingle(data, offset); }
    }

    /// <summary>
    /// Registers and identifies the turret kit item, built by cloning a plain game item.
    /// </summary>
    public static class Kit {
        public const byte Id = 250;
        public const ushort Collection = 42420;
        public static Item Prefab;
        static GameObject storage;

        /// <summary>
        /// Requires both the reserved ID and the KitVisual component.
        /// </summary>
        public static bool Is(Item item) { return item != null && item.ID == Id && item.GetComponent<KitVisual>() != null; }
        /// <summary>
        /// The kit's BettingMultiplier field carries a turret serial, rounded to an int; non-kit
        /// items give 0.
        /// </summary>
        public static int Serial(Item item) { return Is(item) ? Mathf.RoundToInt(item.BettingMultiplier) : 0; }

        /// <summary>
        /// Returns early while already registered, when there is no network manager, or when the
        /// game's item table is still empty, so it can be called repeatedly until it succeeds.
        /// Prefab is set only at the end, so an exception leaves it null.
        /// </summary>
        public static void Register() {
            if (Prefab != null || InstanceFinder.NetworkManager == null) return;
            var lookup = (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_idToSpawnable").GetValue(null);
            if (lookup.Count == 0) return;
            // Throws instead of overwriting an item that already uses this ID.
            if (lookup.ContainsKey(Id)) throw new Exception("PELSAZA item ID 250 is already in use; refusing to replace another item.");
            // Picks the lowest-ID item whose type is exactly Item, not a subclass, and that has a
            // NetworkObject, so the template choice depends only on the table's contents.
            var template = lookup.Values.Where(i => i != null && i.GetType() == typeof(Item) && i.GetComponent<NetworkObject>() != null).OrderBy(i => i.ID).FirstOrDefault();
            if (template == null) throw new Exception("No compatible base Item prefab found for the inventory kit.");
            // An inactive parent keeps the clone inactive, and DontDestroyOnLoad keeps it alive
            // across scene loads.
            storage = new GameObject("PELSAZA prefab storage"); storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(storage);
            var item = UnityEngine.Object.Instantiate(template, storage.transform); item.name = "Turret Mod Kit";
            AccessTools.Field(typeof(Item), "_id").SetValue(item, Id); AccessTools.Field(typeof(Item), "_cost").SetValue(item, Rules.KitPrice);
            AccessTools.Field(typeof(Item), "_worth").SetValue(item, 0); AccessTools.Field(typeof(Item), "_ignoredBySeagulls").SetValue(item, true);
            AccessTools.Field(typeof(Item), "_ignoredByMoneyNPC").SetValue(item, true); AccessTools.Field(typeof(Item), "_ignoredByCloseDots").SetValue(item, false);
            AccessTools.Field(typeof(Item), "_heldPos").SetValue(item, new Vector3(.25f, -.45f, .75f));
            // Hides the template's own visuals and disables its solid colliders; trigger colliders
            // stay enabled.
            foreach (var r in item.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in item.GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) c.enabled = false;
            var body = new GameObject("PELSAZABodyCollider"); body.transform.SetParent(item.transform, false);
            var bodyBox = body.AddComponent<BoxCollider>();
            bodyBox.center = new Vector3(0, GlbModel.TopHeight / 2f, 0);
            // The body box spans the model's full height and sits centred halfway up it, so its
            // bottom is level with the model's base.
            bodyBox.size = new Vector3(1.224f, GlbModel.TopHeight, 1.224f);
            AccessTools.Field(typeof(Item), "_worldColliders").SetValue(item, new Collider[] { bodyBox });
            var pickup = (Collider)AccessTools.Field(typeof(Item), "_pickUpCollider").GetValue(item);
            // Only a sphere or box pickup collider is resized; any other collider type keeps the
            // template's size.
            if (pickup is SphereCollider sphere) { sphere.radius = .765f; sphere.center = new Vector3(0, GlbModel.TopHeight / 2f, 0); }
            else if (pickup is BoxCollider box) { box.size = new Vector3(1.395f, 1.17f, 1.395f); box.center = new Vector3(0, GlbModel.TopHeight / 2f, 0); }
            AccessTools.Field(typeof(Item), "_outOfHandHolder").SetValue(item, null); AccessTools.Field(typeof(Item), "_inHandHolder").SetValue(item, null);
            var visual = item.gameObject.AddComponent<KitVisual>(); visual.Build();
            AccessTools.Field(typeof(Item), "_mesh").SetValue(item, visual.InventoryMesh());
            AccessTools.Field(typeof(Item), "_inventoryMeshScale").SetValue(item, 0.7f);
            AccessTools.Field(typeof(Item), "_inventoryMeshPos").SetValue(item, new Vector3(0, -.20f, 0));
            AccessTools.Field(typeof(Item), "_inventoryMeshRot").SetValue(item, new Vector3(0, 35, 0));
            // The template's renderers were disabled above, so filtering by enabled keeps only the
            // renderers the kit visual adds.
            AccessTools.Field(typeof(Item), "_renderers").SetValue(item, visual.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToList());
            var network = item.GetComponent<NetworkObject>(); network.SetIsSpawnable(true);
            var collection = InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(Collection, true);
            // The dedicated collection must be empty, so the kit is the only object registered in
            // it.
            if (collection.GetObjectCount() != 0) throw new Exception("PELSAZA network prefab collection 42420 is already occupied.");
            collection.AddObject(network, false, true);
            // The kit is added to three game tables: by ID in two of them and by the name
            // "aascturretkit" in the third.
            lookup.Add(Id, item); ((Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_allItems").GetValue(null)).Add(Id, item); ((Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null)).Add("aascturretkit", item);
            Prefab = item; Plugin.Log("Inventory kit registered using " + template.name + "; dedicated network collection " + Collection + ".");
        }
    }
}
