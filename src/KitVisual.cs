/*
 * Builds and drives the look of a deployable turret item: a base model, a head that yaws, an aim
 * pivot that pitches, and a weapon socket. Each LateUpdate looks up the turret's data record by
 * the item's serial and compares the saved weapon's look signature with the last one built. On any
 * change it rebuilds a stripped, cosmetic copy of the gun prefab, mapping holders, sights, barrels
 * and laser from prefab to copy by relative path. It then aims or idly sweeps the head and pivot,
 * and plays fire, reload, recoil, tracer and lock-laser effects when counters in the record move.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PELSAZA;
public sealed class KitVisual : MonoBehaviour {
    /// <summary>
    /// head, socket and the aim pivot come from Build or are found again by name in Awake; item is
    /// the Item component on the same object.
    /// </summary>
    public Transform head, socket; Item item;
    /// <summary>
    /// Last counter values seen in the data record; a difference triggers the matching effect once.
    /// They are resynced on every rebuild, so a rebuild never replays old shots or reloads.
    /// </summary>
    int lastShot, lastReload, lastAcquisition;
    /// <summary>
    /// Both line renderers are created lazily on first use; tracerUntil hides the tracer about 0.09
    /// seconds after each shot.
    /// </summary>
    LineRenderer tracer, lockLaser; float tracerUntil;
    GameObject mountedGun;
    Transform aimPivot;
    Animation mountedAnimation;
    Transform mountedMuzzle;
    ParticleSystem mountedFireParticle;
    BarrelAttachment mountedBarrel;
    /// <summary>
    /// Audio sequences and last-shot/last-reload flags are read from the prefab's non-public fields
    /// in BuildMountedGun.
    /// </summary>
    AudioSequence fireSequence, fireLastSequence, reloadSequence, reloadLastSequence;
    /// <summary>
    /// proceduralReload is set when the copy has no reload clip, so LateUpdate tilts the gun by
    /// code instead.
    /// </summary>
    bool hasLastFire, hasLastReload, proceduralReload;
    /// <summary>
    /// Time stamps from Time.time bounding the recoil and reload motions.
    /// </summary>
    float recoilUntil, reloadStarted, reloadUntil;
    Vector3 mountedBasePosition;
    Quaternion mountedBaseRotation;
    /// <summary>
    /// -1 means no weapon is mounted.
    /// </summary>
    int gunId = -1;
    /// <summary>
    /// WeaponSignature only returns -1 or non-negative values, so int.MinValue never matches and
    /// the first LateUpdate always builds.
    /// </summary>
    int gunStateSignature = int.MinValue;
    /// <summary>
    /// Falls back to 0.55 units along the head's forward, or 1.2 units above the root when there is
    /// no head.
    /// </summary>
    public Vector3 MuzzlePosition => mountedMuzzle != null
        ? mountedMuzzle.position
        : head != null ? head.position + head.forward * 0.55f : transform.position + transform.up * 1.2f;
    /// <summary>
    /// Shared by every instance and created on the first Build call only.
    /// </summary>
    static Material metal, orange, glow, lockGlow;
    public void Build() {
        // A child named PELSAZABase is taken to mean the hierarchy already exists, so a second
        // call adds nothing.
        if (transform.Find("PELSAZABase") != null) return;
        // Uses the URP Lit shader when it is found, otherwise the built-in Standard shader.
        if (metal == null) { Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"); metal = new Material(shader) { color = new Color(.13f, .18f, .21f) }; orange = new Material(shader) { color = new Color(.98f, .46f, .08f) }; glow = new Material(Shader.Find("Sprites/Default")) { color = Color.cyan }; lockGlow = new Material(Shader.Find("Sprites/Default")) { color = Color.red }; }
        GlbModel.Create(transform);
        // Head sits at the model's top height; the pivot is 0.12 units above it and carries the
        // socket, so pivot rotation pitches the socket.
        head = new GameObject("PELSAZAHead").transform; head.SetParent(transform,false); head.localPosition = new Vector3(0,GlbModel.TopHeight,0);
        aimPivot = new GameObject("PELSAZAGunAimPivot").transform; aimPivot.SetParent(head,false); aimPivot.localPosition = new Vector3(0, 0.12f, 0);
        socket = new GameObject("WeaponSocket").transform; socket.SetParent(aimPivot,false); socket.localPosition = new Vector3(0,0,0);
        // Placeholder block shown only while the socket is empty; LateUpdate toggles it.
        Part("SocketEmpty",socket,PrimitiveType.Cube,Vector3.zero,new Vector3(.25f,.08f,.28f),metal);
    }
    static Transform Part(string name, Transform parent, PrimitiveType primitive, Vector3 pos, Vector3 scale, Material material) {
        // The collider is removed at once so the primitive is purely visual.
        GameObject go = GameObject.CreatePrimitive(primitive); go.name=name; go.transform.SetParent(parent,false); go.transform.localPosition=pos; go.transform.localScale=scale; UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>()); go.GetComponent<Renderer>().sharedMaterial=material; return go.transform;
    }

    /// <summary>
    /// Path of names from root down to child, e.g. root A with child A/B/C gives "B/C"; "" when
    /// both are the same, null when child is not under root.
    /// </summary>
    static string RelativePath(Transform root, Transform child) {
        if (root == null || child == null) return null;
        if (root == child) return "";
        List<string> names = new List<string>();
        Transform current = child;
        while (current != null && current != root) { names.Add(current.name); current = current.parent; }
        if (current != root) return null;
        names.Reverse();
        return string.Join("/", names.ToArray());
    }

    /// <summary>
    /// Maps a transform in the prefab to the transform at the same name path in the copy, so it
    /// depends on names matching between the two.
    /// </summary>
    static Transform CloneTransform(Transform sourceRoot, Transform cloneRoot, Transform source) {
        string path = RelativePath(sourceRoot, source);
        if (path == null) return null;
        return path.Length == 0 ? cloneRoot : cloneRoot.Find(path);
    }

    /// <summary>
    /// Reads a non-public instance field through Harmony's AccessTools; null when target is null,
    /// the field is absent, or its value is not a T.
    /// </summary>
    static T Private<T>(object target, string name) where T : class {
        FieldInfo field = target == null ? null : AccessTools.Field(target.GetType(), name); return field == null ? null : field.GetValue(target) as T;
    }
    /// <summary>
    /// Activates child and each parent up to and including root; if root is not an ancestor it
    /// keeps going to the top of the hierarchy.
    /// </summary>
    static void ActivatePath(Transform child, Transform root) {
        for (Transform current = child; current != null; current = current.parent) { current.gameObject.SetActive(true); if (current == root) break; }
    }
    /// <summary>
    /// True when child and each ancestor up to and including root are active themselves, whatever
    /// lies above root.
    /// </summary>
    static bool ActiveUnder(Transform child, Transform root) { for (Transform current = child; current != null; current = current.parent) { if (!current.gameObject.activeSelf) return false; if (current == root) break; } return true; }
    /// <summary>
    /// Only mesh and skinned mesh renderers count as weapon geometry, so particle, line and trail
    /// renderers are left alone.
    /// </summary>
    static bool IsWeaponRenderer(Renderer renderer) => renderer is MeshRenderer || renderer is SkinnedMeshRenderer;
    /// <summary>
    /// Passing root as both arguments activates only root itself before each mesh renderer's own
    /// path is activated.
    /// </summary>
    static void EnableVisuals(Transform root) {
        if (root == null) return;
        ActivatePath(root, root);
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
            if (!IsWeaponRenderer(renderer)) continue;
            ActivatePath(renderer.transform, root);
            renderer.enabled = true; renderer.forceRenderingOff = false;
            // Lightmap indices of -1 mark the copy's renderers as not lightmapped.
            renderer.lightmapIndex = -1; renderer.realtimeLightmapIndex = -1;
        }
    }
    /// <summary>
    /// Shows only the copy of choices[selected] and hides the others; entries that do not map into
    /// the copy are skipped.
    /// </summary>
    void ToggleCopies<T>(Transform sourceRoot, Transform cloneRoot, List<T> choices, int selected) where T : Component {
        if (choices == null) return;
        for (int i = 0; i < choices.Count; i++) {
            Transform mapped = CloneTransform(sourceRoot, cloneRoot, choices[i] == null ? null : choices[i].transform);
            if (mapped == null) continue; mapped.gameObject.SetActive(i == selected);
            if (i == selected) { ActivatePath(mapped, cloneRoot); EnableVisuals(mapped); }
        }
    }
    /// <summary>
    /// Replaces the socket's gun copy with a fresh one for gun and its saved state, resets every
    /// cached effect reference, and clears the socket when gun or its prefab is null.
    /// </summary>
    void BuildMountedGun(Gun gun, SavedItem state) {
        // Destroy is deferred to the end of the frame, so the old copy is renamed by nothing and
        // removed later.
        Transform old = socket.Find("MountedGun"); if (old != null) Destroy(old.gameObject);
        mountedGun = null; mountedAnimation = null; mountedMuzzle = null; mountedFireParticle = null; mountedBarrel = null;
        fireSequence = fireLastSequence = reloadSequence = reloadLastSequence = null; hasLastFire = hasLastReload = false;
        if (gun == null || gun.prefab == null) return;
        mountedGun = new GameObject("MountedGun"); mountedGun.transform.SetParent(socket, false);
        // The socket's own active flag is remembered and restored once the copy has been loaded
        // and stripped.
        bool socketVisible = socket.gameObject.activeSelf; socket.gameObject.SetActive(false);
        GameObject rig = UnityEngine.Object.Instantiate(gun.prefab.gameObject, mountedGun.transform, false); rig.name = "WeaponRig";
        Weapon weapon = rig.GetComponent<Weapon>();
        if (weapon != null && state != null) {
            try {
                // The native loader knows every item-specific setup rule. The socket
                // is inactive here, so the copy's components do not start.
                weapon.LoadFromSave(state);
            } catch (Exception ex) { Plugin.Log("Native visual configuration fallback for " + gun.name + ": " + ex.Message); }
        }
        // Stripping runs after LoadFromSave so the native setup can use the weapon's behaviours
        // first; afterwards the copy has no scripts, colliders or rigidbodies.
        foreach (MonoBehaviour behaviour in rig.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
        foreach (Collider collider in rig.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        foreach (Rigidbody body in rig.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
        socket.gameObject.SetActive(socketVisible);
        // The rig uses the prefab's inventory mesh rotation as its base orientation.
        rig.SetActive(true); rig.transform.localPosition = Vector3.zero; rig.transform.localRotation = Quaternion.Euler(gun.prefab.InventoryMeshRot); rig.transform.localScale = Vector3.one;
        Transform sourceRoot = gun.prefab.transform;
        Attachments attachments = gun.prefab.Attachments;
        GameObject outHolder = Private<GameObject>(gun.prefab, "_outOfHandHolder");
        GameObject inHolder = Private<GameObject>(gun.prefab, "_inHandHolder");
        Transform mappedOut = CloneTransform(sourceRoot, rig.transform, outHolder == null ? null : outHolder.transform);
        Transform mappedIn = CloneTransform(sourceRoot, rig.transform, inHolder == null ? null : inHolder.transform);
        // Prefers the out-of-hand holder when it contains a mesh, otherwise the in-hand holder,
        // otherwise the out-of-hand one, which may be null.
        Transform modelHolder = mappedOut != null && mappedOut.GetComponentsInChildren<Renderer>(true).Any(IsWeaponRenderer) ? mappedOut : mappedIn != null ? mappedIn : mappedOut;
        if (mappedOut != null) mappedOut.gameObject.SetActive(modelHolder == mappedOut);
        if (mappedIn != null) mappedIn.gameObject.SetActive(modelHolder == mappedIn);
        if (modelHolder != null) { ActivatePath(modelHolder, rig.transform); EnableVisuals(modelHolder); }

        // Re-enable the renderers the native weapon references inside the chosen holder.
        List<Renderer> nativeRenderers = Private<List<Renderer>>(gun.prefab, "_renderers");
        if (nativeRenderers != null) foreach (Renderer renderer in nativeRenderers) {
            Transform mapped = CloneTransform(sourceRoot, rig.transform, renderer == null ? null : renderer.transform);
            // Renderers outside the chosen holder are skipped so the other holder stays hidden.
            if (mapped == null || (modelHolder != null && !mapped.IsChildOf(modelHolder) && mapped != modelHolder)) continue;
            ActivatePath(mapped, rig.transform);
            Renderer target = mapped.GetComponent<Renderer>(); if (target != null) { target.enabled = true; target.forceRenderingOff = false; target.lightmapIndex = -1; target.realtimeLightmapIndex = -1; }
        }
        List<Sight> sights = Private<List<Sight>>(attachments, "_sights");
        List<BarrelAttachment> barrels = Private<List<BarrelAttachment>>(attachments, "_barrelAttachments");
        // Clamps the saved index to the list, e.g. a saved sight 5 with three sights gives 2; with
        // no list the range is 0 to 0.
        int sightIndex = Mathf.Clamp(state?.Sight ?? 0, 0, (sights?.Count ?? 1) - 1);
        int barrelIndex = Mathf.Clamp(state?.BarrelAttachment ?? 0, 0, (barrels?.Count ?? 1) - 1);
        ToggleCopies(sourceRoot, rig.transform, sights, sightIndex);
        ToggleCopies(sourceRoot, rig.transform, barrels, barrelIndex);
        LaserSight laser = Private<LaserSight>(attachments, "_laserSight");
        Transform mappedLaser = CloneTransform(sourceRoot, rig.transform, laser == null ? null : laser.transform);
        // The laser copy is shown only when the saved state has the laser sight on.
        if (mappedLaser != null) { mappedLaser.gameObject.SetActive(state != null && state.LaserSight); if (state != null && state.LaserSight) { ActivatePath(mappedLaser, rig.transform); EnableVisuals(mappedLaser); } }
        if (barrels != null && barrels.Count > 0) {
            // The chosen barrel's fire point becomes the muzzle used for aiming, tracers and
            // sound.
            mountedBarrel = barrels[barrelIndex];
            mountedMuzzle = CloneTransform(sourceRoot, rig.transform, mountedBarrel.FirePoint);
            Transform mappedParticle = CloneTransform(sourceRoot, rig.transform, mountedBarrel.FireParticle == null ? null : mountedBarrel.FireParticle.transform);
            if (mappedParticle != null) mountedFireParticle = mappedParticle.GetComponent<ParticleSystem>();
        }
        // If nothing is visible yet, enable every weapon mesh in the rig as a fallback.
        if (!rig.GetComponentsInChildren<Renderer>(false).Any(IsWeaponRenderer)) foreach (Renderer renderer in rig.GetComponentsInChildren<Renderer>(true)) if (IsWeaponRenderer(renderer)) { ActivatePath(renderer.transform, rig.transform); renderer.enabled = true; renderer.forceRenderingOff = false; renderer.lightmapIndex = -1; renderer.realtimeLightmapIndex = -1; }
        // Apply the saved skin to every visible weapon mesh.
        if (state != null && gun.prefab.SkinPreset != null && gun.prefab.SkinPreset.Skins.Count > 0) {
            int skinIndex = Mathf.Clamp(state.SkinIndex, 0, gun.prefab.SkinPreset.Skins.Count - 1);
            foreach (Renderer renderer in rig.GetComponentsInChildren<Renderer>(false))
                if (IsWeaponRenderer(renderer)) ShaderManager.ApplyItemSkin(gun.prefab.SkinPreset.Skins[skinIndex], renderer, false);
        }
        mountedAnimation = rig.GetComponentInChildren<Animation>(true);
        fireSequence = Private<AudioSequence>(gun.prefab, "_fireAudioSeq"); fireLastSequence = Private<AudioSequence>(gun.prefab, "_fireLastAudioSeq"); reloadSequence = Private<AudioSequence>(gun.prefab, "_reloadAudioSeq"); reloadLastSequence = Private<AudioSequence>(gun.prefab, "_reloadLastAudioSeq");
        hasLastFire = (bool)AccessTools.Field(typeof(Weapon), "_hasLastFireAnim").GetValue(gun.prefab); hasLastReload = (bool)AccessTools.Field(typeof(Weapon), "_hasLastReloadAnim").GetValue(gun.prefab);

        // Scale the weapon to a fixed size while keeping the relative offsets
        // between its models, barrels and scopes.
        Renderer[] renderers = rig.GetComponentsInChildren<Renderer>(false).Where(IsWeaponRenderer).ToArray();
        Bounds bounds = new Bounds(); bool hasBounds = false;
        // Combined world-space bounds of the active weapon meshes.
        foreach (Renderer renderer in renderers) if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; } else bounds.Encapsulate(renderer.bounds);
        if (hasBounds) {
            // Scales the largest extent to 1.35, e.g. a largest extent of 2.7 gives a factor of
            // 0.5; the 0.001 floor avoids dividing by zero.
            float visualScale = 1.35f / Mathf.Max(0.001f, Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z));
            mountedGun.transform.localScale = Vector3.one * visualScale;

            // The bounds change with the scale; recalculate them, then centre the
            // weapon slightly above the socket.
            renderers = rig.GetComponentsInChildren<Renderer>(false).Where(IsWeaponRenderer).ToArray();
            hasBounds = false;
            foreach (Renderer renderer in renderers) if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; } else bounds.Encapsulate(renderer.bounds);
            if (hasBounds) {
                Vector3 localCentre = socket.InverseTransformPoint(bounds.center);
                // Moves the bounds centre onto the socket's origin in x and z, and 0.18 above it
                // in y, in socket space.
                mountedGun.transform.localPosition = new Vector3(-localCentre.x, 0.18f - localCentre.y, -localCentre.z);
            }
        }
        // Base pose that LateUpdate restores each frame before adding recoil or reload motion.
        mountedBasePosition = mountedGun.transform.localPosition;
        mountedBaseRotation = mountedGun.transform.localRotation;
        int activeModels = rig.GetComponentsInChildren<Renderer>(false).Count(IsWeaponRenderer);
        Plugin.Log($"Mounted visual {gun.name}: skin={state?.SkinIndex ?? 0}, sight={state?.Sight ?? 0}, barrel={state?.BarrelAttachment ?? 0}, active renderers={activeModels}, holder={(modelHolder == null ? "fallback" : modelHolder.name)}.");
    }
    static void SetLayerRecursively(GameObject root, int layer) { foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = layer; }
    /// <summary>
    /// Signature of the weapon currently saved for this turret, -1 when there is no plugin, record
    /// or weapon.
    /// </summary>
    public int InventoryGunSignature => WeaponSignature(Plugin.Instance == null ? null : Plugin.Instance.Find(Kit.Serial(item))?.weapon);
    /// <summary>
    /// Clones the current gun copy under parent for an inventory view; returns null when no gun is
    /// mounted or parent is null.
    /// </summary>
    public GameObject CreateInventoryGunPreview(Transform parent) {
        if (mountedGun == null || parent == null) return null;
        GameObject preview = UnityEngine.Object.Instantiate(mountedGun, parent, false); preview.name = "PELSAZAInventoryGunPreview";
        // It is purely cosmetic; destroy behaviours/colliders without detaching its native rendering state.
        foreach (MonoBehaviour behaviour in preview.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
        foreach (Collider collider in preview.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        preview.transform.localPosition = new Vector3(0f, .02f, 0f); preview.transform.localRotation = Quaternion.Euler(-8f, 20f, 0f);
        // Shrinks the clone to 82% of the mounted scale and puts it on parent's layer so it
        // renders with parent.
        preview.transform.localScale = mountedGun.transform.localScale * .82f; SetLayerRecursively(preview, parent.gameObject.layer); preview.SetActive(true);
        // Only renderers whose whole path up to the clone is active are enabled, so hidden sights
        // or holders stay hidden.
        foreach (Renderer renderer in preview.GetComponentsInChildren<Renderer>(true)) if (IsWeaponRenderer(renderer) && ActiveUnder(renderer.transform, preview.transform)) { renderer.enabled = true; renderer.lightmapIndex = -1; renderer.realtimeLightmapIndex = -1; }
        return preview;
    }
    /// <summary>
    /// Hash of every saved field that changes the look of the mounted weapon, never negative. Returns
    /// -1 for a missing or non-existent item, which matches the -1 used for an empty socket.
    /// </summary>
    static int WeaponSignature(SavedItem state) => state == null || !state.Exists ? -1 : (unchecked((((((17 * 31 + state.ItemID) * 31 + state.SkinIndex) * 31 + state.Sight) * 31 + state.BarrelAttachment) * 31 + state.AmmoType) * 31 + (state.ExtendedMag ? 1 : 0)) * 31 + (state.LaserSight ? 1 : 0)) & int.MaxValue;
    /// <summary>
    /// Speed makes the clip last duration seconds, e.g. a 2-second clip with duration 1 plays at
    /// speed 2; duration 0 plays at normal speed. Missing animation or clip does nothing.
    /// </summary>
    void PlayAnimation(string name, float duration = 0f) {
        if (mountedAnimation == null || mountedAnimation[name] == null) return;
        AnimationState state = mountedAnimation[name]; state.speed = duration > 0f ? state.clip.length / Mathf.Max(0.05f, duration) : 1f;
        mountedAnimation.Stop(); mountedAnimation.Play(name);
    }
    /// <summary>
    /// Speed is floored at 0.05 so the step waits stay finite.
    /// </summary>
    void PlaySequence(AudioSequence sequence, float speed = 1f) { if (sequence != null && sequence.Steps != null && sequence.Steps.Length > 0) StartCoroutine(PlaySequenceRoutine(sequence, Mathf.Max(0.05f, speed))); }
    IEnumerator PlaySequenceRoutine(AudioSequence sequence, float speed) {
        foreach (AudioSequenceStep step in sequence.Steps) {
            if (step == null) continue;
            // Each step waits its own timer, divided by speed, before playing, e.g. timer 0.5 at
            // speed 2 waits 0.25 seconds; waits add up step after step.
            if (step.Timer > 0f) yield return new WaitForSeconds(step.Timer / speed);
            AudioClip clip = step.GetRandomClip(); if (clip != null) AudioSource.PlayClipAtPoint(clip, MuzzlePosition, sequence.Volume * step.Volume);
        }
    }
    void PlayFire(TurretData data) {
        // Ammo at zero selects the last-shot clip when the prefab has one; recoil lasts 0.12
        // seconds.
        recoilUntil = Time.time + .12f; string clipName = data.ammo == 0 && hasLastFire ? "FireLast" : "Fire";
        PlayAnimation(clipName);
        if (mountedFireParticle != null) mountedFireParticle.Play();
        // The barrel's fire sound plays at the muzzle with its clip count, distance class and
        // volume.
        if (mountedBarrel != null && !string.IsNullOrEmpty(mountedBarrel.GetFireSound(1f))) AudioManager.PlayRandomClipAt(mountedBarrel.GetFireSound(1f), 1, Mathf.Max(1, mountedBarrel.FireSoundCount), MuzzlePosition, false, mountedBarrel.UseMediumSoundDistance ? AudioDistance.MEDIUM : AudioDistance.LONG, mountedBarrel.FireSoundVolume);
        PlaySequence(data.ammo == 0 && fireLastSequence != null ? fireLastSequence : fireSequence);
    }
    void PlayReload(TurretData data, Gun gun) {
        // Duration comes from Rules.ReloadSeconds for the gun's reload time and the turret level.
        float duration = Rules.ReloadSeconds(gun.reload, data.level); reloadStarted = Time.time; reloadUntil = Time.time + duration;
        string clipName = data.ammo == 0 && hasLastReload ? "ReloadLast" : "Reload";
        // proceduralReload is set before PlayAnimation, which simply returns when the clip is
        // missing.
        proceduralReload = mountedAnimation == null || mountedAnimation[clipName] == null; PlayAnimation(clipName, duration);
        // Audio is scaled to the same duration, e.g. gun reload 2 with duration 1.5 gives speed
        // about 1.33.
        PlaySequence(data.ammo == 0 && reloadLastSequence != null ? reloadLastSequence : reloadSequence, gun.reload / Mathf.Max(0.05f, duration));
    }
    /// <summary>
    /// Merges every visible mesh into one mesh in this object's local space. Every MeshFilter must
    /// have a Renderer, or the filter throws.
    /// </summary>
    public Mesh InventoryMesh() { MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true).Where(f => f.GetComponent<Renderer>().enabled && ActiveUnder(f.transform, transform)).ToArray(); Mesh mesh = new Mesh { name = "PELSAZA inventory mesh" }; mesh.CombineMeshes(filters.Select(f => new CombineInstance { mesh = f.sharedMesh, transform = transform.worldToLocalMatrix * f.transform.localToWorldMatrix }).ToArray()); return mesh; }
    /// <summary>
    /// Falls back to a socket directly under the head when there is no aim pivot.
    /// </summary>
    void Awake() { item = GetComponent<Item>(); head = transform.Find("PELSAZAHead"); if (head != null) { aimPivot = head.Find("PELSAZAGunAimPivot"); socket = aimPivot == null ? head.Find("WeaponSocket") : aimPivot.Find("WeaponSocket"); } }
    /// <summary>
    /// Yaws the head about the base's up axis and rotates the pivot so the muzzle points along
    /// direction. A rate of 0 or less snaps, otherwise it turns at that many degrees per second.
    /// </summary>
    void AimMountedWeapon(Vector3 direction, float yawDegreesPerSecond, float aimDegreesPerSecond) {
        if (direction.sqrMagnitude < .0001f || head == null || aimPivot == null) return;
        direction.Normalize(); Vector3 up = transform.up;
        Vector3 flat = Vector3.ProjectOnPlane(direction, up);
        if (flat.sqrMagnitude > .0001f) {
            flat.Normalize(); Vector3 current = Vector3.ProjectOnPlane(transform.forward, up).normalized;
            if (current.sqrMagnitude < .0001f) current = Vector3.ProjectOnPlane(Vector3.forward, up).normalized;
            // Yaw is measured against the base's own forward flattened onto its plane, e.g. a
            // target 90 degrees to the side gives a local yaw of 90.
            float yaw = Vector3.SignedAngle(current, flat, up); Quaternion target = Quaternion.Euler(0, yaw, 0);
            head.localRotation = yawDegreesPerSecond <= 0 ? target : Quaternion.RotateTowards(head.localRotation, target, yawDegreesPerSecond * Time.deltaTime);
        }

        // The pivot carries the weapon socket. Rotate it so that the muzzle axis
        // points along the aim direction.
        Quaternion aim = mountedMuzzle != null
            ? Quaternion.Inverse(aimPivot.rotation) * mountedMuzzle.rotation
            : Quaternion.identity;
        // Multiplying by the inverse of the muzzle's rotation relative to the pivot lines up the
        // muzzle, not the pivot, with direction.
        Quaternion aimTarget = Quaternion.LookRotation(direction, up) * Quaternion.Inverse(aim);
        aimPivot.rotation = aimDegreesPerSecond <= 0 ? aimTarget : Quaternion.RotateTowards(aimPivot.rotation, aimTarget, aimDegreesPerSecond * Time.deltaTime);
    }
    void LateUpdate() {
        // Needs the head, so it does nothing before Build or a name lookup finds it.
        if (item == null || Plugin.Instance == null || head == null) return;
        TurretData data = Plugin.Instance.Find(Kit.Serial(item)); if (data == null) return;
        // A deployed turret with no holder is made kinematic and pinned every frame to the saved
        // position and base rotation; otherwise the head and pivot are reset.
        if (data.deployed && item.SyncedHolder == null) { item.ReconcileLocalHolderWithSyncedHolder(); item.RigidbodySync.SetKinematic(true); transform.SetPositionAndRotation(data.position, data.BaseRotation); }
        else { head.localRotation = Quaternion.identity; if (aimPivot != null) aimPivot.localRotation = Quaternion.identity; }
        int wanted = data.weapon != null && data.weapon.Exists ? data.weapon.ItemID : -1;
        int weaponSignature = WeaponSignature(data.weapon);
        // Rebuilds when the weapon id or look signature changes, and resyncs the counters so the
        // rebuild triggers no effects. A gun id with no match gives null, which leaves the socket
        // empty.
        if (wanted != gunId || weaponSignature != gunStateSignature) { gunId = wanted; gunStateSignature = weaponSignature; Transform empty = socket.Find("SocketEmpty"); if (empty != null) empty.gameObject.SetActive(wanted < 0); Gun g = Plugin.Instance.Guns.FirstOrDefault(x => x.prefab.ID == wanted); BuildMountedGun(g, data.weapon); lastShot = data.shots; lastReload = data.reloads; lastAcquisition = data.acquisition; }
        if (data.deployed && item.SyncedHolder == null && data.hasTarget && mountedGun != null) {
            Vector3 aimDirection = data.aim - MuzzlePosition;
            // Aiming is skipped when the target is within 0.1 units of the muzzle.
            if (aimDirection.sqrMagnitude > .01f) AimMountedWeapon(aimDirection, 0, 0);
        } else if (data.deployed && item.SyncedHolder == null && mountedGun != null) {
            // Idle sweep at 12 degrees per second, offset by 47 degrees per serial so turrets do
            // not turn in step, e.g. serial 2 starts 94 degrees ahead.
            float spin = Mathf.Repeat(Time.time * 12f + data.serial * 47f, 360f);
            Vector3 up = transform.up;
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, up).normalized;
            if (forward.sqrMagnitude < .01f) forward = Vector3.ProjectOnPlane(Vector3.forward, up).normalized;
            Vector3 horizontal = Quaternion.AngleAxis(spin, up) * forward;
            Vector3 axis = Vector3.Cross(up, horizontal).normalized;
            // The sweep direction is tilted 30 degrees out of the base's horizontal plane, and the
            // head and pivot follow it at 20 and 45 degrees per second.
            Vector3 direction = Quaternion.AngleAxis(-30f, axis) * horizontal;
            AimMountedWeapon(direction, 20f, 45f);
        } else { head.localRotation = Quaternion.RotateTowards(head.localRotation, Quaternion.identity, 90 * Time.deltaTime); if (aimPivot != null) aimPivot.localRotation = Quaternion.RotateTowards(aimPivot.localRotation, Quaternion.identity, 90 * Time.deltaTime); }
        if (mountedGun != null) {
            // Restoring the base pose first keeps the recoil and reload offsets from adding up
            // across frames.
            mountedGun.transform.localPosition = mountedBasePosition;
            mountedGun.transform.localRotation = mountedBaseRotation;
            if (proceduralReload && Time.time < reloadUntil) {
                float progress = Mathf.InverseLerp(reloadStarted, reloadUntil, Time.time);
                // Pitch peaks at 32 degrees halfway through the reload while roll swings 8 degrees
                // each way over the full reload.
                mountedGun.transform.localRotation = mountedBaseRotation * Quaternion.Euler(Mathf.Sin(progress * Mathf.PI) * 32f, 0, Mathf.Sin(progress * Mathf.PI * 2f) * 8f);
            } else if (Time.time < recoilUntil) {
                Vector3 direction = socket.InverseTransformDirection(mountedMuzzle != null ? -mountedMuzzle.forward : -head.forward).normalized;
                // Recoil pushes the gun back along the muzzle's reverse axis, up to 0.07 units
                // halfway through the 0.12-second window.
                mountedGun.transform.localPosition = mountedBasePosition + direction * (Mathf.Sin(Mathf.InverseLerp(recoilUntil - .12f, recoilUntil, Time.time) * Mathf.PI) * .07f);
            }
        }
        // The counter is updated even when not deployed, but effects and the tracer only play
        // while deployed.
        if (data.shots != lastShot) { lastShot = data.shots; if (data.deployed) { PlayFire(data); if (tracer == null) { GameObject t = new GameObject("PELSAZA tracer"); t.transform.SetParent(transform,false); tracer = t.AddComponent<LineRenderer>(); tracer.sharedMaterial = glow; tracer.startWidth=.025f; tracer.endWidth=.009f; tracer.positionCount=2; }
            tracer.SetPosition(0, MuzzlePosition); tracer.SetPosition(1, data.shotAim); tracer.enabled = true; tracerUntil = Time.time + .09f; } }
        // Reload effects need a deployed turret and a gun found for the record.
        if (data.reloads != lastReload) { lastReload = data.reloads; Gun gun = Plugin.Instance.GetGun(data); if (data.deployed && gun != null) PlayReload(data, gun); }
        if (tracer != null && Time.time > tracerUntil) tracer.enabled = false;
        // The lock laser runs from muzzle to aim point while acquiring, and a sound plays each
        // time the acquisition counter changes.
        if (data.deployed && data.acquiring) {
            if (lockLaser == null) { GameObject laser = new GameObject("PELSAZA target lock laser"); laser.transform.SetParent(transform,false); lockLaser = laser.AddComponent<LineRenderer>(); lockLaser.sharedMaterial = lockGlow; lockLaser.startWidth=.018f; lockLaser.endWidth=.008f; lockLaser.positionCount=2; }
            lockLaser.SetPosition(0, MuzzlePosition); lockLaser.SetPosition(1, data.aim); lockLaser.enabled = true;
            if (data.acquisition != lastAcquisition) { lastAcquisition = data.acquisition; TargetSound.Play(transform.position); }
        } else if (lockLaser != null) lockLaser.enabled = false;
    }
}
