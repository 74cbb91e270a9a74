/*
 * Runs a networked turret system: the host keeps per-world turret records in a JSON file, applies
 * commands from the local player or from clients, and sends the full record list to clients four
 * times a second. Kit items are tied to records by a serial stored in the item's
 * BettingMultiplier; ScanKits and FindKit map serials to live items, and AuditWorld reconciles
 * records against the game's server save. ServerTick, every 0.1 s on the host, picks the nearest
 * visible eligible creature for each deployed turret and handles acquisition, reload, scatter,
 * friendly-fire blocking and damage. An F2 console and a hold-E interaction on each machine issue
 * commands through Send, and replies come back as Status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
namespace PELSAZA{[BepInPlugin(Guid,"TURRET MOD","0.1.23")]
[DefaultExecutionOrder(29000)]
public sealed class Plugin:BaseUnityPlugin{ public const string Guid="torridex.howtofish.pelsaza"; public static Plugin Instance; public List<Gun> Guns=new List<Gun>();
/// <summary>
/// On the host, Current is the very list object held in world.turrets, so edits to it are what
/// Persist writes; on a client it is replaced wholesale by each snapshot. Selected is the serial
/// that every outgoing command targets.
/// </summary>
public List<TurretData> Current=new List<TurretData>(); public bool Open; public int Selected; public string Status="Load a game, then buy an empty turret kit.";
/// <summary>
/// persistenceReady becomes false for good after any read or write failure, which makes Execute
/// refuse every action except hello. registrationFailed stops Kit.Register from being retried every
/// frame after it has thrown once.
/// </summary>
SaveData save=new SaveData(); WorldData world; NetworkManager manager; Harmony harmony; string savePath; bool registrationFailed, catalogReady, persistenceReady=true;
/// <summary>
/// lastSequence and rateLimit are keyed by network client id and feed the replay and spacing checks
/// in Receive; kits caches live kit items by turret serial and is rebuilt by ScanKits.
/// </summary>
readonly Dictionary<int,int> lastSequence=new Dictionary<int,int>(); readonly Dictionary<int,float> rateLimit=new Dictionary<int,float>(); readonly Dictionary<int,Item> kits=new Dictionary<int,Item>();
/// <summary>
/// The next* fields are deadlines in unscaled time. missingSince records when a record's kit was
/// first seen missing, so AuditWorld can undeploy it only after it has stayed missing for more than
/// 10 s.
/// </summary>
float nextTick,nextSave,nextState,nextHello; int sequence; Rect panel=new Rect(40,60,730,640); Vector2 turretScroll,gunScroll; bool socketOpen; int nameSerial; string nameDraft=""; string confirmAction=""; readonly Dictionary<int,float> missingSince=new Dictionary<int,float>();
public static void Log(string text){if(Instance!=null)Instance.Logger.LogInfo(text);}
/// <summary>
/// A single file in the BepInEx config folder holds every world, each keyed by the game's server
/// save name.
/// </summary>
void Awake(){ Instance=this; savePath=Path.Combine(BepInEx.Paths.ConfigPath,"PELSAZA-worlds.json");
// Never silently replace malformed save data with a new world. That would let
// purchases continue on top of hidden turret state the player cannot see.
try{ if(File.Exists(savePath)){ save=Codec.FromJson<SaveData>(File.ReadAllText(savePath)); if(save==null||save.version!=1||save.worlds==null) throw new Exception("Unrecognized save format"); } }catch(Exception e){ persistenceReady=false; Status="Turret Mod save could not be read. Purchases disabled to protect it."; Logger.LogError(e); }
// Each message type is serialized as one JSON string, so the RequestMessage, StateMessage and
// ReplyMessage structs only need their json field. These writers and readers are registered before
// any broadcast handler exists.
GenericWriter<RequestMessage>.SetWrite((w,v)=>w.WriteString(v.json)); GenericReader<RequestMessage>.SetRead(r=>new RequestMessage{json=r.ReadStringAllocated()});
GenericWriter<StateMessage>.SetWrite((w,v)=>w.WriteString(v.json)); GenericReader<StateMessage>.SetRead(r=>new StateMessage{json=r.ReadStringAllocated()});
GenericWriter<ReplyMessage>.SetWrite((w,v)=>w.WriteString(v.json)); GenericReader<ReplyMessage>.SetRead(r=>new ReplyMessage{json=r.ReadStringAllocated()});
// PatchAll applies every Harmony patch class found in this assembly.
harmony=new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly); Log("TURRET MOD 0.1.23 loaded. Shared loose-item pickup and reduced imported base enabled."); }
/// <summary>
/// Per frame: hotkey and hold-E handling, then network re-registration, kit registration, catalog
/// building, and finally host or client work, in that order.
/// </summary>
void Update(){ if(Keyboard.current!=null&&Keyboard.current.f2Key.wasPressedThisFrame)Toggle(!Open); UpdateHoldInteraction();
// Host/client can move between play sessions; re-register when the manager changes.
if(manager!=InstanceFinder.NetworkManager)RegisterNetwork();
// Registration is retried each frame until Kit.Prefab exists; one exception marks it failed and
// ends the retries.
if(!registrationFailed&&Kit.Prefab==null){ try{Kit.Register();}catch(Exception e){ registrationFailed=true; Status="Turret item registration failed; see BepInEx log."; Logger.LogError(e); } }
// The catalog is built once, and only after the kit prefab exists.
if(Kit.Prefab!=null&&!catalogReady){ BuildCatalog(); catalogReady=true; }
// When the host's save name changes, the matching world record is found or created and Current is
// pointed at its list. The audit waits 5 s, and every turret's nextShot is pushed 1 s ahead so
// freshly loaded turrets do not fire on the first tick.
if(InstanceFinder.IsServerStarted&&SaveManager.CurServerSave!=null){ string name=SaveManager.CurServerSave.Name; if(world==null||world.name!=name){ world=save.worlds.FirstOrDefault(w=>w.name==name); if(world==null){ world=new WorldData{name=name}; save.worlds.Add(world);} Current=world.turrets; audited=false; auditAfter=Time.unscaledTime+5f; missingSince.Clear();
// Kit objects survive world/session switching. Scan after the server-save handoff.
kits.Clear(); lastSequence.Clear(); rateLimit.Clear(); foreach(TurretData r in Current){ r.nextShot=Time.time+1f; r.reloading=false; r.lockedTarget=null;r.acquiring=false;r.hasTarget=false; } }
// Host cadences: combat tick every 0.1 s, snapshot broadcast every 0.25 s, save every 10 s. Each
// deadline is set from the current time rather than the previous deadline, so a long frame delays
// the next run instead of causing a burst of catch-up runs.
if(Time.unscaledTime>=nextTick){ nextTick=Time.unscaledTime+.1f; ServerTick(); } if(Time.unscaledTime>=nextState){ nextState=Time.unscaledTime+.25f; Broadcast(); } if(Time.unscaledTime>=nextSave){nextSave=Time.unscaledTime+10;Persist();} }
else if(!InstanceFinder.IsClientStarted){ world=null; Current=new List<TurretData>(); kits.Clear(); }
// A pure client with the console open sends hello every 3 s; the host answers hello with
// Broadcast, so the console gets refreshed records even if a snapshot was missed.
if(Open&&InstanceFinder.IsClientStarted&&!InstanceFinder.IsServerStarted&&Time.unscaledTime>=nextHello){nextHello=Time.unscaledTime+3;Send("hello",0,new Vector3(),null);} }
/// <summary>
/// The game may relock the cursor during Update; forcing it free here keeps the console usable
/// while it is open.
/// </summary>
void LateUpdate(){ if(Open){ Cursor.lockState=CursorLockMode.None; Cursor.visible=true; } }
/// <summary>
/// Handlers are removed from the previous manager before switching, so a new session does not leave
/// this plugin attached to a stale manager.
/// </summary>
void RegisterNetwork(){ if(manager!=null){ manager.ServerManager.UnregisterBroadcast<RequestMessage>(Receive); manager.ServerManager.OnRemoteConnectionState-=Left; manager.ClientManager.UnregisterBroadcast<StateMessage>(ReceiveState); manager.ClientManager.UnregisterBroadcast<ReplyMessage>(ReceiveReply); }
// The true argument makes FishNet accept RequestMessage only from authenticated connections.
// Clients receive state and replies through the client manager.
manager=InstanceFinder.NetworkManager; if(manager==null)return; manager.ServerManager.RegisterBroadcast<RequestMessage>(Receive,true); manager.ServerManager.OnRemoteConnectionState+=Left; manager.ClientManager.RegisterBroadcast<StateMessage>(ReceiveState); manager.ClientManager.RegisterBroadcast<ReplyMessage>(ReceiveReply); }
/// <summary>
/// Reload time is the reload clip's length divided by its playback speed; for example, a 2.4 s clip
/// at speed 1.2 gives 2.0 s. The speed is taken as an absolute value and floored at 0.01 to avoid
/// division by zero, and a missing clip falls back to Rules.Reload for the weapon class.
/// </summary>
static float ReadReload(Weapon weapon,GunClass kind){
Animation animation=(Animation)AccessTools.Field(typeof(Tool),"_anim").GetValue(weapon);
bool last=(bool)AccessTools.Field(typeof(Weapon),"_hasLastReloadAnim").GetValue(weapon); AnimationState state=animation==null?null:animation[last?"ReloadLast":"Reload"];
if(state!=null&&state.length>0)return state.length/Mathf.Max(.01f,Mathf.Abs(state.speed));
Log("Missing reload animation for "+weapon.name+"; using fallback timing."); return Rules.Reload(kind,0); }
/// <summary>
/// The game's private id-to-item table is read through reflection, and only Weapon prefabs are
/// kept, ordered by Cost.
/// </summary>
void BuildCatalog(){ var map=(Dictionary<byte,Item>)AccessTools.Field(typeof(GameInfo),"_idToSpawnable").GetValue(null); Guns.Clear();
// Class priority: more than one projectile per shot makes it a Shotgun, otherwise a sniper UI
// makes it a Sniper, otherwise the name-based Rules.Classify result stands. Damage is
// per-projectile damage times pellets, each floored at 1; for example, 12 damage and 8 pellets
// give 96. Ammo-upgrade damages use the same pellet multiplier. Price is floored at 250, and the
// extended magazine is never smaller than the default magazine.
foreach(Weapon prefab in map.Values.OfType<Weapon>().OrderBy(w=>w.Cost)){ var info=(WeaponInfo)AccessTools.Field(typeof(Weapon),"_weaponInfo").GetValue(prefab); if(info==null)continue; GunClass kind=Rules.Classify(prefab.name); int pellets=(int)AccessTools.Field(typeof(Weapon),"_projectileCountPerShot").GetValue(prefab); if(pellets>1)kind=GunClass.Shotgun; else if(prefab.Attachments!=null&&prefab.Attachments.UseSniperUi)kind=GunClass.Sniper; var upgrades=(BulletUpgrade[])AccessTools.Field(typeof(Attachments),"_bulletUpgrades").GetValue(prefab.Attachments); int defaultAmmo=(int)AccessTools.Field(typeof(Attachments),"_defaultAmmoPerMag").GetValue(prefab.Attachments); int extendedAmmo=(int)AccessTools.Field(typeof(Attachments),"_extendedAmmoPerMag").GetValue(prefab.Attachments); Guns.Add(new Gun{prefab=prefab,name=prefab.name.Replace("(Clone)",""),kind=kind,damage=Math.Max(1,info.ProjectileDamage)*Math.Max(1,pellets),ammoDamages=upgrades==null?null:upgrades.Select(x=>Math.Max(1,x.Damage)*Math.Max(1,pellets)).ToArray(),price=Math.Max(250,prefab.Cost),magazine=Math.Max(1,defaultAmmo),extendedMagazine=Math.Max(Math.Max(1,defaultAmmo),extendedAmmo),reload=ReadReload(prefab,kind)}); }
foreach(Gun g in Guns) Log("Gun "+g.name+": "+g.kind+", range="+Rules.Radius(g.kind,0)+", magazine="+g.magazine+", reload="+g.reload);
Log("Loaded "+Guns.Count+" socketable base-game guns.");
}
/// <summary>
/// Linear search by serial; returns null when no record matches.
/// </summary>
public TurretData Find(int id)=>Current.FirstOrDefault(t=>t.serial==id);
/// <summary>
/// Returns null both for an empty socket and for a saved gun whose item ID is not in the catalog;
/// callers tell these apart by checking weapon.Exists.
/// </summary>
public Gun GetGun(TurretData t)=>t.weapon==null?null:Guns.FirstOrDefault(g=>g.prefab.ID==t.weapon.ItemID);
/// <summary>
/// The save is written to a temporary file and then swapped in with File.Replace, which keeps the
/// previous file as .bak, so an interrupted write leaves the old save intact. Only the host saves,
/// and only while a world is loaded.
/// </summary>
public void Persist(){ if(!persistenceReady||!InstanceFinder.IsServerStarted||world==null)return; try{ string tmp=savePath+".tmp"; File.WriteAllText(tmp,Codec.ToJson(save,true)); if(File.Exists(savePath))File.Replace(tmp,savePath,savePath+".bak"); else File.Move(tmp,savePath); }catch(Exception e){ persistenceReady=false; Status="Turret Mod could not save; purchases paused. Check disk access."; Logger.LogError(e); } }

/// <summary>
/// Every command carries Selected as its serial, so callers must set Selected first, as
/// UpdateHoldInteraction does.
/// </summary>
public void Send(string action,int argument=0,Vector3 position=default,string text=null,Vector3 normal=default){
if(Player.LocalPlayer==null){Status="Load a game first.";return;}
var c=new Command{action=action,serial=Selected,argument=argument,position=position,normal=normal,text=text,sequence=++sequence}; // Monotonic per-client request id.
// The host runs the command in place with a null connection, which makes Respond write Status
// directly instead of sending a reply.
if(InstanceFinder.IsServerStarted)Execute(Player.LocalPlayer,c,null);
else if(manager!=null&&InstanceFinder.IsClientStarted){manager.ClientManager.Broadcast(new RequestMessage{json=Codec.ToJson(c)});if(action!="hello")Status="Waiting for the host...";}
}
/// <summary>
/// Checks run in order: size cap of 1024 characters, protocol 3, positive sequence, sequence
/// strictly above the last accepted one for this client, and at least 0.12 s since that client's
/// last accepted request. Both the sequence and the time are recorded only after all checks pass.
/// The acting player is the Player whose Owner is the sending connection; without one the request
/// is dropped, and parse errors are logged as warnings.
/// </summary>
void Receive(NetworkConnection connection,RequestMessage message,Channel channel){if(!InstanceFinder.IsServerStarted||message.json==null||message.json.Length>1024)return; try{var cmd=Codec.FromJson<Command>(message.json);if(cmd==null||cmd.protocol!=3||cmd.sequence<=0)return;int last;if(lastSequence.TryGetValue(connection.ClientId,out last)&&cmd.sequence<=last)return;float rate;if(rateLimit.TryGetValue(connection.ClientId,out rate)&&Time.unscaledTime-rate<.12f)return;lastSequence[connection.ClientId]=cmd.sequence;rateLimit[connection.ClientId]=Time.unscaledTime;var p=UnityEngine.Object.FindObjectsByType<Player>().FirstOrDefault(x=>x.Owner==connection);if(p!=null)Execute(p,cmd,connection);}catch(Exception e){Logger.LogWarning("Rejected PELSAZA request: "+e.Message);}}
// A client that leaves frees its id for the next one, whose requests count from 1 again.
void Left(NetworkConnection connection,RemoteConnectionStateArgs args){if(args.ConnectionState==RemoteConnectionState.Stopped){lastSequence.Remove(connection.ClientId);rateLimit.Remove(connection.ClientId);}}
/// <summary>
/// For the host's own commands the message goes straight to Status; otherwise it is sent only to
/// the requesting connection. A selected value of 0 leaves the receiver's selection unchanged.
/// </summary>
void Respond(Command cmd,NetworkConnection connection,string message,int selected=0){if(connection==null||connection.IsLocalClient){Status=message;if(selected>0)Selected=selected;}else manager.ServerManager.Broadcast(connection,new ReplyMessage{json=Codec.ToJson(new Reply{sequence=cmd.sequence,serial=selected,message=message})});}
/// <summary>
/// A reply with a positive serial also moves the client's selection, for example onto a newly
/// bought kit.
/// </summary>
void ReceiveReply(ReplyMessage message,Channel channel){var reply=Codec.FromJson<Reply>(message.json);Status=reply.message;if(reply.serial>0)Selected=reply.serial;}
/// <summary>
/// The host ignores snapshots because its own Current is authoritative. Clients drop messages over
/// 200000 characters and accept only protocol 3 snapshots that contain a turret list.
/// </summary>
void ReceiveState(StateMessage message,Channel channel){if(InstanceFinder.IsServerStarted)return;if(message.json==null||message.json.Length>200000)return;var s=Codec.FromJson<Snapshot>(message.json);if(s!=null&&s.protocol==3&&s.turrets!=null)Current=s.turrets;}
/// <summary>
/// Sends the full record list of the current world to every client; nothing is sent before a world
/// is loaded.
/// </summary>
void Broadcast(){if(manager!=null&&world!=null)manager.ServerManager.Broadcast(new StateMessage{json=Codec.ToJson(new Snapshot{world=world.name,turrets=Current})});}

/// <summary>
/// Inactive objects are included; unspawned or despawning kits and serials of 0 or less are
/// skipped, and on a duplicate serial the first item found is kept.
/// </summary>
void ScanKits(){kits.Clear();foreach(Item item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include))if(Kit.Is(item)&&item.IsSpawned&&!item.IsDeinitializing){int serial=Kit.Serial(item);if(serial>0&&!kits.ContainsKey(serial))kits.Add(serial,item);}}
/// <summary>
/// A cached item is reused only while it is still spawned and not deinitializing; otherwise the
/// whole scene is searched again and the result is cached. Returns null when no live kit has the
/// serial.
/// </summary>
Item FindKit(int serial){Item cached;if(kits.TryGetValue(serial,out cached)&&cached!=null&&cached.IsSpawned&&!cached.IsDeinitializing)return cached;cached=UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include).FirstOrDefault(candidate=>Kit.Is(candidate)&&candidate.IsSpawned&&!candidate.IsDeinitializing&&Kit.Serial(candidate)==serial);if(cached!=null)kits[serial]=cached;return cached;}
/// <summary>
/// The result is the smallest of the distances from the player's body and camera to the kit's
/// origin and to the nearest point on each enabled non-trigger collider of the kit. For example, a
/// player 5 m from the kit origin but 1.8 m from its nearest collider surface is 1.8 m away.
/// Without a live kit, the record's saved position is used.
/// </summary>
public float ManagementDistance(TurretData turret,Player player){if(turret==null||player==null)return Mathf.Infinity;Item kit=FindKit(turret.serial);Vector3 kitPosition=kit!=null?kit.transform.position:turret.position;float result=Vector3.Distance(player.transform.position,kitPosition);if(player.CamObject!=null)result=Mathf.Min(result,Vector3.Distance(player.CamObject.position,kitPosition));if(kit!=null)foreach(Collider collider in kit.GetComponentsInChildren<Collider>(true)){if(collider==null||!collider.enabled||collider.isTrigger)continue;result=Mathf.Min(result,Vector3.Distance(player.transform.position,collider.ClosestPoint(player.transform.position)));if(player.CamObject!=null)result=Mathf.Min(result,Vector3.Distance(player.CamObject.position,collider.ClosestPoint(player.CamObject.position)));}return result;}
/// <summary>
/// Returns the lowest slot index holding no item, or -1 when every slot up to GetTotalSlots is
/// taken.
/// </summary>
int OpenSlot(Player p){int slots=(int)AccessTools.Method(typeof(PlayerInventory),"GetTotalSlots").Invoke(p.Inventory,null);for(byte i=0;i<slots;i++){Item item;if(!p.Inventory._items.TryGetValue(i,out item)||item==null)return i;}return -1;}
/// <summary>
/// Order matters: instantiate above the player, apply saved data (for kits, the serial rides in
/// BettingMultiplier), network-spawn, apply the skin, assign the holder, then add to the slot. If
/// the inventory does not hold the item afterwards, it is despawned and an exception aborts the
/// caller before any charge.
/// </summary>
Item SpawnForInventory(Item prefab,Player player,int slot,SavedItem data=null){Item item=UnityEngine.Object.Instantiate(prefab,player.transform.position+Vector3.up,Quaternion.identity,Server.Instance.DynamicObjectsHolder);if(data!=null)item.LoadFromSave(data);InstanceFinder.ServerManager.Spawn(item.gameObject);if(data!=null)item.ServerSetSkin(data.SkinIndex);item.SetSyncedHolder(player,true);player.Inventory.AddItem((byte)slot,item);if(!player.Inventory.HasItemInInventory(item)){InstanceFinder.ServerManager.Despawn(item.gameObject);throw new Exception("The inventory did not accept the item; nothing was charged.");}return item;}
/// <summary>
/// Recomputes a placement from the client-supplied point and normal instead of trusting them.
/// </summary>
bool Ground(Player player,Vector3 requested,Vector3 requestedNormal,Item kit,out RaycastHit hit,out string reason){
hit=new RaycastHit(); reason="Look at a supported surface within 8 metres.";
// The .35 start allows a valid ground contact at exactly 8 m while retaining a
// hard 8.35 m cap against hostile requests.
if(!Rules.Finite(requested.x)||!Rules.Finite(requested.y)||!Rules.Finite(requested.z)||!Rules.Finite(requestedNormal.x)||!Rules.Finite(requestedNormal.y)||!Rules.Finite(requestedNormal.z)||Vector3.Distance(requested,player.CamObject.position)>8.35f||!Rules.SurfaceAllowed(requestedNormal.y))return false; Vector3 direction=requestedNormal.normalized;
// A 0.7 m ray runs from 0.35 m above the point back along the normal. Water, players, items,
// disallowed slopes and faces more than 60° off the requested normal (dot below 0.5) are skipped,
// and the nearest remaining hit is used. A deployed turret other than this kit within 0.55 m of
// that hit rejects the placement outright instead of trying further hits.
foreach(RaycastHit candidate in Physics.RaycastAll(requested+direction*.35f,-direction,.7f,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){if(candidate.collider.gameObject.layer==LayerMask.NameToLayer("Water")||candidate.collider.GetComponentInParent<Player>()!=null||candidate.collider.GetComponentInParent<Item>()!=null||!Rules.SurfaceAllowed(candidate.normal.y)||Vector3.Dot(candidate.normal,direction)<.5f)continue;if(Current.Any(t=>t.deployed&&t.serial!=Kit.Serial(kit)&&Vector3.Distance(t.position,candidate.point)<.55f)){reason="Another turret is too close to that point.";return false;}hit=candidate;return true;}
// No acceptable hit leaves the default reason for the caller to report.
return false;
}
/// <summary>
/// hello bypasses every readiness check so clients can always request a snapshot. ScanKits
/// refreshes the kit cache before any lookup, and every exception inside an action is logged and
/// reported as a generic failure.
/// </summary>
void Execute(Player player,Command cmd,NetworkConnection connection){if(cmd.action=="hello"){Broadcast();return;}if(!persistenceReady||world==null||Kit.Prefab==null||player.Dying.IsDead){Respond(cmd,connection,"Turret Mod is not ready. Check the host's mod and save status.");return;}ScanKits();try{
// Checks run in order: free slot, limits (8 per buyer and 32 per world, counting only available
// records), price from the buyer's current count, affordability, and the serial cap. The kit is
// spawned before payment and despawned if the charge fails, and the record is added only after a
// successful charge.
if(cmd.action=="buykit"){int slot=OpenSlot(player);if(slot<0){Respond(cmd,connection,"Free an inventory slot first.");return;}int purchased=Current.Count(t=>t.available&&t.owner==player.SteamID);if(purchased>=8||Current.Count(t=>t.available)>=32){Respond(cmd,connection,"Turret limit reached (8 per player, 32 per world).");return;}int price=Rules.TurretPrice(purchased);if(!Wallet.CanAfford(player,price)){Respond(cmd,connection,"Not enough money. Your next empty turret costs $"+price.ToString("N0")+".");return;}if(save.nextSerial>=16000000)throw new Exception("Turret serial limit reached.");int serial=save.nextSerial++;Item item=SpawnForInventory(Kit.Prefab,player,slot,new SavedItem{Exists=true,ItemID=Kit.Id,BettingMultiplier=serial});if(!Wallet.Charge(player,price)){InstanceFinder.ServerManager.Despawn(item.gameObject);Respond(cmd,connection,"Payment failed; purchase cancelled.");return;}Current.Add(new TurretData{serial=serial,owner=player.SteamID,ownerName=player.SteamName,purchasePrice=price});Persist();Broadcast();Respond(cmd,connection,"Turret kit purchased for $"+price.ToString("N0")+" and added to your inventory.",serial);return;}
// Every other action needs both a record and a live kit for the command's serial.
TurretData target=Find(cmd.serial);Item kitItem=FindKit(cmd.serial);if(target==null||kitItem==null){Respond(cmd,connection,"That turret is no longer available.");return;}
// loosePickup is a pickup of a kit nobody holds, which non-owners may do; heldInHand also counts a
// held item that is not yet initialized.
bool held=kitItem.SyncedHolder==player,heldInHand=player.Holding.HeldItem==kitItem||player.Holding.UninitializedHeldItem==kitItem,own=target.owner==player.SteamID,loosePickup=cmd.action=="pickup"&&kitItem.SyncedHolder==null,deploy=cmd.action=="deploy";
// Actions that change a turret require ownership. Loose items still use the
// pickup path; deployment checks that the turret is held below.
if(!own&&!deploy&&!loosePickup&&cmd.action!="takeownership"){Respond(cmd,connection,"This turret belongs to "+(string.IsNullOrWhiteSpace(target.ownerName)?target.owner.ToString():target.ownerName)+". Pick it up and use Take ownership in F2 first.");return;}
// Measured from the live kit when one exists, so a carried kit is measured at its current
// position.
float distance=ManagementDistance(target,player);
// Recall works from any distance, and a kit held by the player skips the range check.
if(cmd.action!="recall"&&!held&&!Rules.InManagementRange(distance)){Respond(cmd,connection,"Move within "+Rules.ManagementRange.ToString("0")+" metres of the turret.");return;}
// Deploy needs an undeployed record held in the player's hand and a placement accepted by Ground.
// The kit is then released step by step: out of the inventory, dropped from its holder, synced
// holder cleared, and removed from hands and holding.
if(cmd.action=="deploy"){if(target.deployed){Respond(cmd,connection,"This turret is already deployed.");return;}if(!held||!heldInHand){Respond(cmd,connection,"Hold this turret before deploying it.");return;}RaycastHit found;string reason;if(!Ground(player,cmd.position,cmd.normal,kitItem,out found,out reason)){Respond(cmd,connection,reason);return;}kitItem.SpawnFromInventory();player.Inventory.RemoveItem(kitItem);if(kitItem.Holder!=null)kitItem.Drop();kitItem.SetSyncedHolder(null,true);kitItem.ReconcileLocalHolderWithSyncedHolder();if(player.Holding.HeldItem==kitItem){player.Hands.DropItem(false,kitItem);player.Holding.DropItem(false,kitItem);}
// A kit that still has a holder aborts the deploy through the outer catch, before any turret state
// changes.
if(player.Holding.UninitializedHeldItem==kitItem)player.Holding.SetUninitializedHeldItem(null);if(kitItem.SyncedHolder!=null||kitItem.Holder!=null)throw new Exception("Turret holder did not release; deployment cancelled.");
// The server takes over the kit's physics, and the base sits 1 cm off the surface along its
// normal, facing the player's yaw. The initial aim is 5 m ahead and 1 m up, the magazine is full,
// and firing may start at once. The kit is then frozen in place by making it kinematic.
kitItem.RigidbodySync.ServerSetSyncedSimulator(Server.Instance.Owner);target.position=found.point+found.normal*.01f;target.surfaceNormal=found.normal;target.yaw=player.CurPlayerRot.eulerAngles.y;target.deployed=true;target.aim=target.position+player.CurPlayerRot*Vector3.forward*5f+Vector3.up;target.shotAim=target.aim;target.lockedTarget=null;target.acquiring=false;target.hasTarget=false;Gun gun=GetGun(target);target.ammo=gun==null?0:gun.Magazine(target.weapon);target.reloading=false;target.nextShot=Time.time;kitItem.gameObject.SetActive(true);kitItem.RigidbodySync.TeleportToPosRot(target.position,target.BaseRotation);kitItem.RigidbodySync.SetKinematic(true);Status="Turret deployed and loaded.";Log("Deployed #"+target.serial+" at "+target.position+", gun="+(gun==null?"empty":gun.name)+", ammo="+target.ammo);}
else if(cmd.action=="pickup"||cmd.action=="recall"){if(held){Respond(cmd,connection,"Turret already in your inventory.");return;}int slot=OpenSlot(player);bool free=player.Holding.HeldItem==null&&player.Holding.UninitializedHeldItem==null&&player.Inventory.SyncedCurItem==null;if(!Rules.CanRecall(slot>=0,free)){Respond(cmd,connection,"Free an inventory slot or empty your hands before recalling this turret.");return;}target.deployed=false;target.lockedTarget=null;target.acquiring=false;target.hasTarget=false;
// Undoes the kinematic lock set at deployment before the kit goes back to a holder.
kitItem.RigidbodySync.SetKinematic(false);
// The player's current slot is saved and restored so a recall into the inventory does not switch
// what the player holds. With no free slot the kit goes to empty hands, which CanRecall allowed
// only when the hands are free.
int oldSlot=player.Inventory._syncedCurSlot.Value;kitItem.SetSyncedHolder(player,true);if(slot>=0)player.Inventory.AddItem((byte)slot,kitItem);kitItem.ReconcileLocalHolderWithSyncedHolder();if(slot>=0)player.Inventory.ServerSetSyncedCurSlot(oldSlot);string place=slot>=0?"inventory":"empty hands";Status=own?"Turret recalled to "+place+" with its gun and upgrades.":"Turret picked up into your "+place+". It is still owned by "+(String.IsNullOrWhiteSpace(target.ownerName)?target.owner.ToString():target.ownerName)+".";}
else if(cmd.action=="takeownership"){if(own){Respond(cmd,connection,"You already own this turret.");return;}if(!heldInHand){Respond(cmd,connection,"Hold this turret in your hands before taking ownership.");return;}if(Current.Count(x=>x.available&&x.owner==player.SteamID)>=8){Respond(cmd,connection,"You already own the maximum of eight turrets.");return;}string previous=String.IsNullOrWhiteSpace(target.ownerName)?target.owner.ToString():target.ownerName;target.owner=player.SteamID;target.ownerName=player.SteamName;Status="Ownership transferred from "+previous+" to "+player.SteamName+".";}
else if(cmd.action=="friendlyfire"){target.friendlyFire=cmd.argument==1;Status=target.friendlyFire?"Friendly fire enabled.":"Friendly fire disabled.";}
else if(cmd.action=="sell"){if(target.weapon!=null&&target.weapon.Exists){Respond(cmd,connection,"Remove the gun before selling the turret.");return;}int refund=Rules.ResaleValue(target.purchasePrice,target.level,target.tier);target.deployed=false;target.lockedTarget=null;target.acquiring=false;target.hasTarget=false;foreach(Player onlinePlayer in UnityEngine.Object.FindObjectsByType<Player>(FindObjectsInactive.Include)){onlinePlayer.Inventory.RemoveItem(kitItem);if(onlinePlayer.Holding.HeldItem==kitItem){onlinePlayer.Hands.DropItem(false,kitItem);onlinePlayer.Holding.DropItem(false,kitItem);onlinePlayer.Holding.SetHeldItem(null);}if(onlinePlayer.Holding.UninitializedHeldItem==kitItem)onlinePlayer.Holding.SetUninitializedHeldItem(null);}if(kitItem.Holder!=null)kitItem.Drop();kitItem.SpawnFromInventory();kitItem.SetSyncedHolder(null,true);kitItem.ReconcileLocalHolderWithSyncedHolder();InstanceFinder.ServerManager.Despawn(kitItem.gameObject);Wallet.Credit(player,refund);world.retired.Add(target.serial);Current.Remove(target);kits.Remove(target.serial);Selected=0;Status="Turret sold for $"+refund.ToString("N0")+" (half of its kit, upgrade, and targeting-tier investment).";}
else if(cmd.action=="rename"){target.customName=Rules.CleanName(cmd.text);Status="Turret name saved.";}
else if(cmd.action=="upgrade"){int price=Rules.UpgradePrice(target.level);if(price==0){Respond(cmd,connection,"Maximum upgrade level reached.");return;}if(!Wallet.Charge(player,price)){Respond(cmd,connection,"Not enough money for this upgrade.");return;}target.level++;Status="Turret upgraded to level "+target.level+" / 10.";}
else if(cmd.action=="tier"){int price=Rules.TierPrice(target.tier);if(price==0){Respond(cmd,connection,"Boss targeting already unlocked.");return;}if(!Wallet.Charge(player,price)){Respond(cmd,connection,"Not enough money for this targeting tier.");return;}target.tier++;Status=target.tier==1?"Fish targeting unlocked; seagulls remain enabled.":"Boss targeting unlocked; all target tiers enabled.";}
else if(cmd.action=="buygun"){Gun gun=Guns.FirstOrDefault(g=>g.prefab.ID==cmd.argument);if(gun==null)return;int equipped=target.weapon!=null&&target.weapon.Exists?target.weapon.ItemID:-1;if(!Rules.NeedsWeaponPurchase(equipped,gun.prefab.ID)){Respond(cmd,connection,gun.name+" is already equipped. No money was charged.",target.serial);return;}if(!Wallet.Charge(player,gun.price)){Respond(cmd,connection,"Not enough money for that weapon.");return;}target.weapon=new SavedItem{Exists=true,ItemID=gun.prefab.ID,BettingMultiplier=1f,Weight=1f};target.ammo=gun.Magazine(target.weapon);target.reloading=false;target.nextShot=Time.time+1f;Status=gun.name+" purchased and equipped. The previous turret gun was replaced.";}
else if(cmd.action=="unequip"){if(target.weapon==null||!target.weapon.Exists)return;target.weapon=null;target.ammo=0;target.reloading=false;target.hasTarget=false;target.lockedTarget=null;Status="Gun removed from the turret.";}
else return;Persist();Broadcast();Respond(cmd,connection,Status,cmd.action=="sell"?0:target.serial);}catch(Exception e){Logger.LogError(e);Respond(cmd,connection,"Turret Mod could not complete that action. Check the BepInEx log.");}}
/// <summary>
/// Only kit items with a positive serial are considered; the serial is rounded from the float
/// BettingMultiplier.
/// </summary>
void RecoverSavedKit(SavedItem item,ulong owner,string ownerName){if(item==null||!item.Exists||item.ItemID!=Kit.Id)return;int serial=Mathf.RoundToInt(item.BettingMultiplier);if(serial<=0)return;
// Destroyed/sold turrets remain reserved. Never revive a kit from a stale
// copied inventory save after its durable retirement record exists.
if(world.retired.Contains(serial))return;
// nextSerial is raised past every serial seen, so new purchases never reuse a recovered one. A
// record is recreated only when none exists and the owner id is non-zero, and it starts with no
// gun, level or purchase price.
save.nextSerial=Math.Max(save.nextSerial,serial+1);if(Find(serial)==null&&owner!=0){Current.Add(new TurretData{serial=serial,owner=owner,ownerName=ownerName});Log("Recovered kit #"+serial+" from inventory; old missing weapon/upgrade data cannot be reconstructed.");}}
/// <summary>
/// Skipped until auditAfter, while an island is loading, or when the game has no server save.
/// </summary>
void AuditWorld(){if(world==null||Time.unscaledTime<auditAfter||IslandManager.IsLoading)return;var odinSave=SaveManager.CurServerSave;if(odinSave==null)return;
// Delaying persistence reconciliation until Odin has decoded and distributed
// its level save prevents a zero-to-N recovery rewrite race as objects load.
if(!((bool)AccessTools.Field(typeof(SaveManager),"_worldItemsLoaded").GetValue(null)))return;var players=UnityEngine.Object.FindObjectsByType<Player>();var savedIds=new HashSet<int>();var activeInventoryIds=new HashSet<int>();Action<SavedItem> record=item=>{if(item!=null&&item.Exists&&item.ItemID==Kit.Id)savedIds.Add(Mathf.RoundToInt(item.BettingMultiplier));};
// Kits in the saved inventories of players who are not online have no live item, so their serials
// are marked available from the save alone. Every saved player's held and inventory kits are
// passed to RecoverSavedKit.
foreach(var savedPlayer in odinSave.Players){if(!players.Any(p=>p.SteamID==savedPlayer.SteamID)){if(savedPlayer.HeldItem!=null&&savedPlayer.HeldItem.Exists&&savedPlayer.HeldItem.ItemID==Kit.Id)activeInventoryIds.Add(Mathf.RoundToInt(savedPlayer.HeldItem.BettingMultiplier));if(savedPlayer.InventoryItems!=null)foreach(SavedItem savedItem in savedPlayer.InventoryItems)if(savedItem!=null&&savedItem.Exists&&savedItem.ItemID==Kit.Id)activeInventoryIds.Add(Mathf.RoundToInt(savedItem.BettingMultiplier));}record(savedPlayer.HeldItem);RecoverSavedKit(savedPlayer.HeldItem,savedPlayer.SteamID,players.FirstOrDefault(p=>p.SteamID==savedPlayer.SteamID)?.SteamName);if(savedPlayer.InventoryItems!=null)foreach(SavedItem item in savedPlayer.InventoryItems){record(item);RecoverSavedKit(item,savedPlayer.SteamID,null);}}
foreach(var worldItem in odinSave.WorldItems){record(worldItem.Item);}
// A destroyed/sold turret must no longer exist in any player's inventory or as
// a world item.
foreach(KeyValuePair<int,Item> entry in kits){if(world.retired.Contains(entry.Key)){if(entry.Value.IsSpawned&&!entry.Value.IsDeinitializing)InstanceFinder.ServerManager.Despawn(entry.Value.gameObject);}else{Player loaded=entry.Value.SyncedHolder;if(loaded!=null)RecoverSavedKit(new SavedItem{Exists=true,ItemID=Kit.Id,BettingMultiplier=entry.Key},loaded.SteamID,loaded.SteamName);}}
foreach(TurretData turret in Current){Item kit=FindKit(turret.serial);
// A record is available when its kit is live or sits in an offline player's saved inventory. A
// held kit is marked undeployed and the owner name is refreshed from the online player. A record
// that is neither has its first missing time noted and is undeployed after more than 10 s, but is
// never deleted.
turret.available=kit!=null||activeInventoryIds.Contains(turret.serial);if(kit!=null){missingSince.Remove(turret.serial);if(kit.SyncedHolder!=null)turret.deployed=false;Player loaded=players.FirstOrDefault(p=>p.SteamID==turret.owner);if(loaded!=null)turret.ownerName=loaded.SteamName;}else if(!turret.available){float since;if(!missingSince.TryGetValue(turret.serial,out since))missingSince[turret.serial]=Time.unscaledTime;else if(Time.unscaledTime-since>10f)turret.deployed=false;}}
// The summary is logged once per world load; later audits run every 2 s.
if(!audited){audited=true;Log("Startup audit: "+Current.Count(t=>t.available)+" existing turret records; "+Current.Count(t=>!t.available)+" missing records retained for recovery and hidden from management.");}auditAfter=Time.unscaledTime+2f;}
// Server-authoritative combat with owner/tier eligibility and server-side
// damage/reload state.
void ServerTick(){ScanKits();AuditWorld();var creatures=UnityEngine.Object.FindObjectsByType<Creature>();var players=UnityEngine.Object.FindObjectsByType<Player>();foreach(TurretData t in Current){Item kit=FindKit(t.serial);if(kit==null)continue;
// A held or stored kit can never be deployed, so its target state is cleared every tick.
if(kit.SyncedHolder!=null){t.deployed=false;t.lockedTarget=null;t.acquiring=false;t.hasTarget=false;t.combatStatus="Carried / stored";continue;}
// A deployed kit that still reports a player holder is reconciled with its synced holder.
if(t.deployed&&kit.HasPlayerHolder)kit.ReconcileLocalHolderWithSyncedHolder();
// Undeployed turrets and turrets with no catalog gun skip targeting entirely.
if(!t.deployed){t.lockedTarget=null;t.acquiring=false;t.hasTarget=false;continue;}Gun gun=GetGun(t);if(gun==null){t.lockedTarget=null;t.acquiring=false;t.hasTarget=false;t.combatStatus="Empty socket - fit a gun";continue;}
// A finished reload refills the magazine; an empty magazine not already reloading starts a reload
// whose length is scaled by level.
if(t.reloading&&Time.time>=t.nextShot){t.ammo=gun.Magazine(t.weapon);t.reloading=false;}if(t.ammo<=0&&!t.reloading){t.reloading=true;t.reloads++;t.nextShot=Time.time+Rules.ReloadSeconds(gun.reload,t.level);}
// bestSq starts at range squared, so only creatures inside range can win. Without a KitVisual, the
// muzzle is taken as 1.2 m above the base.
float range=Rules.Radius(gun.kind,t.level);KitVisual visual=kit.GetComponent<KitVisual>();Vector3 muzzle=visual!=null?visual.MuzzlePosition:t.position+Vector3.up*1.2f;Creature best=null;Vector3 bestPoint=Vector3.zero;float bestSq=range*range;int candidates=0;
// Only birds, fish and albatrosses are considered, and an albatross always counts as a boss. Held,
// stored or hooked creatures are flagged for Rules.Eligible, which applies the tier rules.
// candidates counts eligible creatures in range even if terrain later blocks them.
foreach(Creature creature in creatures){if(creature==null||!creature.IsServerInitialized||creature.IsDeinitializing)continue;bool bird=creature is Bird,fish=creature is Fish,albatross=creature is Albatross;if(!bird&&!fish&&!albatross)continue;bool boss=creature.BossType!=BossType.None||albatross;bool inventory=creature.HasPlayerHolder||creature.IsInInventory||(fish&&creature._rodAttachedTo.Value!=null);if(!Rules.Eligible(t.tier,bird,fish,boss,creature.IsDead,inventory,albatross))continue;Vector3 point=creature.transform.position;float distanceSq=(point-muzzle).sqrMagnitude;if(distanceSq>bestSq)continue;candidates++;
// Line of sight is tested only against the level layer, ignoring hits on this kit or the creature
// itself. Because bestSq shrinks with each accepted creature, the nearest visible creature wins.
RaycastHit[] rays=Physics.RaycastAll(muzzle,point-muzzle,Mathf.Sqrt(distanceSq),GameInfo.LevelLayer,QueryTriggerInteraction.Ignore);bool blocked=false;foreach(RaycastHit ray in rays){Item obstacle=ray.collider.GetComponentInParent<Item>();if(obstacle==kit||obstacle==creature)continue;blocked=true;break;}if(blocked)continue;best=creature;bestPoint=point;bestSq=distanceSq;}
// With no target, the status shows reloading, blocked targets, or the search radius.
if(best==null){t.lockedTarget=null;t.acquiring=false;t.hasTarget=false;t.combatStatus=t.reloading?"Reloading":candidates>0?"Targets behind terrain":"Searching within "+range.ToString("0")+" m";continue;}
// A newly chosen creature starts a 2 s acquisition during which the turret aims but does not fire;
// keeping the same creature keeps the lock.
if(t.lockedTarget!=best){t.lockedTarget=best;t.lockUntil=Time.time+2f;t.acquiring=true;t.acquisition++;}t.hasTarget=true;t.aim=bestPoint;if(t.acquiring&&Time.time>=t.lockUntil)t.acquiring=false;t.combatStatus=t.acquiring?"Acquiring "+best.name:t.reloading?"Tracking / reloading":"Tracking "+best.name;
// No shot while acquiring, reloading, or before the cooldown ends.
if(t.acquiring||t.reloading||Time.time<t.nextShot)continue;
// Conical inaccuracy around the target, scaled by distance.
float error=Mathf.Tan(Rules.AccuracyCone(t.level)*Mathf.Deg2Rad)*Mathf.Sqrt(bestSq);Vector3 forward=(bestPoint-muzzle).normalized,right=Vector3.Cross(forward,Vector3.up);if(right.sqrMagnitude<.01f)right=Vector3.Cross(forward,Vector3.right);right.Normalize();Vector3 up=Vector3.Cross(right,forward).normalized,scatter=UnityEngine.Random.insideUnitCircle*error,miss=bestPoint+right*scatter.x+up*scatter.y;bool hit=UnityEngine.Random.value<=Rules.Accuracy(t.level);t.shotAim=hit?Vector3.Lerp(bestPoint,miss,.15f):miss;
// If a player is between the muzzle and the shot end, hold fire unless
// friendly fire is enabled, in which case that player takes the hit.
Player blockingPlayer=null;float shotDistance=Vector3.Distance(muzzle,t.shotAim);foreach(RaycastHit candidate in Physics.SphereCastAll(muzzle,.12f,(t.shotAim-muzzle).normalized,shotDistance,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){Player hitPlayer=candidate.collider.GetComponentInParent<Player>()??PlayerManager.GetPlayerFromBodyPart(candidate.collider.transform);if(hitPlayer!=null&&!hitPlayer.Dying.IsDead){blockingPlayer=hitPlayer;break;}}if(blockingPlayer!=null&&!t.friendlyFire){t.combatStatus="Holding fire - player in line of fire";continue;}
// Each shot uses ammo and sets the next shot time from the class and level interval. A blocking
// player takes the damage; otherwise a hit damages the creature and, when the owner is online,
// reports the hit as theirs. A miss applies no damage.
t.shots++;t.ammo--;t.nextShot=Time.time+Rules.Interval(gun.kind,t.level);t.combatStatus=hit?"Firing at "+best.name:"Missed "+best.name;Player owner=players.FirstOrDefault(p=>p.SteamID==t.owner);int damage=Rules.Damage(gun.Damage(t.weapon),t.level);if(blockingPlayer!=null)Server.Instance.HitPlayer(blockingPlayer,damage,Vector3.zero,blockingPlayer.transform.position,0,owner);else if(hit){best.ServerChangeHp(damage);if(owner!=null)best.ObserverHit(owner,bestPoint,(bestPoint-muzzle).normalized,damage);}
// Reloading starts right after the last round instead of on the next tick.
if(t.ammo<=0){t.reloading=true;t.reloads++;t.nextShot=Time.time+Rules.ReloadSeconds(gun.reload,t.level);}
}}
/// <summary>
/// Saves one last time, closes the console so the cursor is restored, and removes this plugin's
/// patches.
/// </summary>
void OnDestroy(){ Persist(); Toggle(false); if(harmony!=null)harmony.UnpatchSelf(); Instance=null; }
/// <summary>
/// Opening preselects the held kit, or else the nearest deployed turret the player owns that is
/// within management range.
/// </summary>
public void Toggle(bool show){ if(Open==show)return; if(show){ Player player=Player.LocalPlayer; Item held=player==null?null:player.Holding.HeldItem;
// Resetting nameSerial makes DrawTurret reload the name draft for the new selection.
if(Kit.Is(held)){ Selected=Kit.Serial(held);nameSerial=0; }
else if(player!=null){ TurretData target=Current.Where(t=>t.available&&t.deployed&&t.owner==player.SteamID&&Rules.InManagementRange(ManagementDistance(t,player))).OrderBy(t=>ManagementDistance(t,player)).FirstOrDefault();if(target!=null){Selected=target.serial;nameSerial=0;} }
// The cursor lock is saved so closing can restore it; if the game's mouse toggle throws, the
// cursor is freed directly.
oldLock=Cursor.lockState;Open=true;try{PlayerCamera.ToggleMouse(true);}catch{} Cursor.lockState=CursorLockMode.None;Cursor.visible=true; return; }
// On close, the mouse is handed back locked only if it was locked before opening; if the game call
// throws, the saved lock and visibility are restored directly.
Open=false;try{PlayerCamera.ToggleMouse(oldLock!=CursorLockMode.Locked);}catch{Cursor.lockState=oldLock;Cursor.visible=oldLock!=CursorLockMode.Locked;} }
CursorLockMode oldLock;
GUIStyle titleStyle,bodyStyle,slotStyle,windowStyle,buttonStyle,accentButton,dangerButton,selectedButton,inputStyle,headerStyle,statusStyle,toggleStyle;
Texture2D steel,steelInset,steelEdge,cyan,cyanHover,orange,orangeHover,red,redHover;
/// <summary>
/// Hold-E state: which serial and action the current hold targets, when it began, and whether it
/// has already sent its command.
/// </summary>
float holdStart;int holdSerial;bool holdFired;string holdAction;
/// <summary>
/// audited limits the startup summary to one log per world; auditAfter is the earliest time
/// AuditWorld may run again.
/// </summary>
GUIStyle turretLabelStyle;bool audited;float auditAfter;

// --- Console interface ---
Texture2D Solid(Color color){var t=new Texture2D(1,1,TextureFormat.RGBA32,false);t.SetPixel(0,0,color);t.Apply();t.wrapMode=TextureWrapMode.Clamp;return t;}
/// <summary>
/// The on-state backgrounds mark a selected list row or active toggle in cyan, and pressed buttons
/// use the orange hover texture.
/// </summary>
GUIStyle ConsoleButton(Texture2D normal,Texture2D hover,Color text){var s=new GUIStyle(GUI.skin.button){fontSize=13,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,wordWrap=true,padding=new RectOffset(7,7,4,4)};s.normal.background=normal;s.hover.background=hover;s.active.background=orangeHover;s.focused.background=hover;s.onNormal.background=cyan;s.onNormal.textColor=new Color(.03f,.09f,.11f);s.onHover.background=cyanHover;s.onHover.textColor=Color.white;s.normal.textColor=text;s.hover.textColor=Color.white;s.active.textColor=Color.white;s.focused.textColor=Color.white;return s;}
/// <summary>
/// Styles are built on the first open OnGUI call, because Unity's GUI.skin can only be used inside
/// OnGUI; titleStyle being non-null marks them as built.
/// </summary>
void InitConsoleStyles(){ if(titleStyle!=null)return; steel=Solid(new Color(.055f,.075f,.085f,.98f));steelInset=Solid(new Color(.025f,.04f,.048f,.98f));steelEdge=Solid(new Color(.25f,.34f,.37f,1f));cyan=Solid(new Color(.08f,.62f,.68f,1f));cyanHover=Solid(new Color(.08f,.78f,.86f,1f));orange=Solid(new Color(.88f,.38f,.07f,1f));orangeHover=Solid(new Color(1f,.52f,.10f,1f));red=Solid(new Color(.55f,.12f,.10f,1f));redHover=Solid(new Color(.78f,.18f,.14f,1f));
windowStyle=new GUIStyle(GUI.skin.window){normal={background=steel},border=new RectOffset(2,2,2,2),padding=new RectOffset(0,0,0,0)};titleStyle=new GUIStyle(GUI.skin.label){fontSize=23,fontStyle=FontStyle.Bold,normal={textColor=new Color(.32f,.95f,1f)}};headerStyle=new GUIStyle(GUI.skin.label){fontSize=12,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(1f,.58f,.18f)}};
bodyStyle=new GUIStyle(GUI.skin.label){fontSize=14,wordWrap=true,normal={textColor=new Color(.84f,.92f,.93f)}};statusStyle=new GUIStyle(bodyStyle){fontSize=13,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(.35f,1f,.75f)}};
buttonStyle=ConsoleButton(steelEdge,cyan,new Color(.92f,.96f,.96f));accentButton=ConsoleButton(orange,orangeHover,Color.white);dangerButton=ConsoleButton(red,redHover,Color.white);selectedButton=ConsoleButton(cyan,cyanHover,new Color(.02f,.08f,.10f));
slotStyle=new GUIStyle(ConsoleButton(steelEdge,cyanHover,new Color(.4f,1f,1f))){fontSize=15};
inputStyle=new GUIStyle(GUI.skin.textField){fontSize=14,padding=new RectOffset(8,8,5,5),normal={background=steelInset,textColor=Color.white},focused={background=steelInset,textColor=new Color(.45f,1f,1f)}};
toggleStyle=new GUIStyle(GUI.skin.toggle){fontSize=14,fontStyle=FontStyle.Bold,normal={textColor=new Color(.84f,.92f,.93f)},hover={textColor=Color.white},onNormal={textColor=new Color(.35f,1f,.75f)},onHover={textColor=new Color(.35f,1f,.75f)}};}
/// <summary>
/// Draws a 2-pixel edge around an inset panel and, when a label is given, a 24-pixel header strip.
/// </summary>
void Frame(Rect rect,string label=null){GUI.DrawTexture(rect,steelEdge);GUI.DrawTexture(new Rect(rect.x+2,rect.y+2,rect.width-4,rect.height-4),steelInset);if(!string.IsNullOrEmpty(label)){GUI.DrawTexture(new Rect(rect.x+2,rect.y+2,rect.width-4,24),steel);GUI.Label(new Rect(rect.x+10,rect.y+3,rect.width-20,22),label,headerStyle);}}
/// <summary>
/// The hint and floating label are drawn even while the console is closed. The panel is laid out
/// for 750x660 and only ever scaled down; for example, a 1280x600 screen gives min(1, 1.707, 0.909)
/// = 0.909.
/// </summary>
void OnGUI(){DrawInteractionHint();DrawTurretLabel();if(!Open)return;InitConsoleStyles();GUI.depth=-11000;float scale=Mathf.Min(1f,Mathf.Min(Screen.width/750f,Screen.height/660f));Matrix4x4 oldMatrix=GUI.matrix;GUI.matrix=Matrix4x4.Scale(Vector3.one*scale);
// Screen size is divided by the scale so the clamp works in the same scaled coordinates as the
// panel, keeping it fully on screen.
panel.x=Mathf.Clamp(panel.x,0,Mathf.Max(0,Screen.width/scale-panel.width));panel.y=Mathf.Clamp(panel.y,0,Mathf.Max(0,Screen.height/scale-panel.height));panel=GUI.Window(1094800195,panel,DrawPanel,"",windowStyle);GUI.matrix=oldMatrix;}
void DrawPanel(int id){GUI.DrawTexture(new Rect(0,0,730,44),steelInset);GUI.DrawTexture(new Rect(0,42,730,2),cyan);GUI.Label(new Rect(18,6,430,32),"TURRET CONTROL CENTER",titleStyle);GUI.Label(new Rect(446,11,210,22),"PELSAZA // SYSTEM ONLINE",headerStyle);if(GUI.Button(new Rect(680,8,30,28),"X",dangerButton))Toggle(false);
Frame(new Rect(12,74,226,480),"TURRET NETWORK");Frame(new Rect(244,48,466,506),"SELECTED UNIT");Frame(new Rect(12,562,698,62),"STATUS FEED");
// Without a local player only a notice is shown; the top 45 pixels stay draggable in both cases.
Player player=Player.LocalPlayer;if(player==null){GUI.Label(new Rect(20,65,680,80),"Load into a game to buy and manage your turrets.",bodyStyle);GUI.DragWindow(new Rect(0,0,660,45));return;}GUI.Label(new Rect(20,49,210,22),"F2 / ESC  CLOSE CONSOLE",headerStyle);
// The build button is disabled at 8 owned kits or before the kit prefab exists; the host enforces
// the same limits again.
var owned=Current.Where(t=>t.available&&t.owner==player.SteamID).OrderBy(t=>t.serial).ToList();int price=Rules.TurretPrice(owned.Count);GUI.enabled=Kit.Prefab!=null&&owned.Count<8;if(GUI.Button(new Rect(20,106,210,37),owned.Count<8?"BUILD TURRET  //  $"+price.ToString("N0"):"TURRET LIMIT REACHED",accentButton))Send("buykit");GUI.enabled=true;
// A held kit owned by someone else is put at the top of the list and selected. If the selection is
// not in the list, the first entry is selected.
Item held=player.Holding.HeldItem;TurretData heldTurret=Kit.Is(held)?Current.FirstOrDefault(t=>t.available&&t.serial==Kit.Serial(held)):null;List<TurretData> all=owned.ToList();if(heldTurret!=null&&!all.Any(t=>t.serial==heldTurret.serial))all.Insert(0,heldTurret);if(heldTurret!=null&&heldTurret.owner!=player.SteamID)Selected=heldTurret.serial;if(!all.Any(t=>t.serial==Selected)&&all.Count>0)Selected=all[0].serial;GUI.Label(new Rect(20,78,210,24),"LINKED UNITS  ["+owned.Count+"]",headerStyle);
// Content height grows by 62 pixels per turret, with a minimum of the view height.
turretScroll=GUI.BeginScrollView(new Rect(20,151,210,393),turretScroll,new Rect(0,0,188,Mathf.Max(393,all.Count*62)));
for(int i=0;i<all.Count;i++){TurretData t=all[i];string label=t.DisplayName+"\n"+(t.deployed?"DEPLOYED":"PORTABLE")+(t.owner==player.SteamID?"":" • Other owner");if(GUI.Button(new Rect(0,i*62,184,56),label,t.serial==Selected?selectedButton:buttonStyle))Selected=t.serial;}GUI.EndScrollView();
TurretData s=all.FirstOrDefault(x=>x.serial==Selected);if(s==null)GUI.Label(new Rect(255,95,450,90),"Buy a turret kit to start. It needs a gun before it can protect the island.",bodyStyle);else DrawTurret(s,player);
GUI.Label(new Rect(28,580,670,34),"> "+Status,statusStyle);GUI.DragWindow(new Rect(0,0,660,45));}
/// <summary>
/// Distance is computed only for deployed turrets; portable ones show no range.
/// </summary>
void DrawTurret(TurretData t,Player player){Gun gun=GetGun(t);bool hasGun=t.weapon!=null&&t.weapon.Exists;bool own=t.owner==player.SteamID;string ownerName=String.IsNullOrWhiteSpace(t.ownerName)?t.owner.ToString():t.ownerName;float distance=t.deployed?ManagementDistance(t,player):0;string rangeText=t.deployed?"   |   "+distance.ToString("0.0")+" m "+(Rules.InManagementRange(distance)?"(in range)":"(too far)"):"";GUI.Label(new Rect(255,50,440,24),"Name: "+t.DisplayName+"   |   Owner: "+ownerName+rangeText,bodyStyle);
// Switching to another turret reloads the name draft and cancels any pending confirmation.
// Non-owners get a read-only view and can only request a transfer while holding that exact kit.
if(nameSerial!=t.serial){nameSerial=t.serial;nameDraft=t.DisplayName;confirmAction="";}if(!own){
// A non-owner can inspect the turret; ownership transfer is confirmed by the server.
GUI.Label(new Rect(255,88,440,58),"This turret belongs to another player. Holding it does not change ownership.",bodyStyle);bool heldUnit=Kit.Is(player.Holding.HeldItem)&&Kit.Serial(player.Holding.HeldItem)==t.serial;GUI.enabled=heldUnit;if(GUI.Button(new Rect(255,150,440,38),heldUnit?"AUTHORIZE OWNERSHIP TRANSFER":"HOLD UNIT TO AUTHORIZE",accentButton))Send("takeownership");GUI.enabled=true;string readonlyGun=!hasGun?"Empty weapon socket":gun!=null?"Equipped gun: "+gun.name:"Equipped gun: item #"+t.weapon.ItemID;GUI.Label(new Rect(255,205,440,80),readonlyGun+"\nCurrent level: "+t.level+" / 10   •   Auto-aim tier: "+(t.tier+1),bodyStyle);return;}
// The text field caps names at 32 characters; the host cleans the name again with Rules.CleanName.
nameDraft=GUI.TextField(new Rect(255,82,345,27),nameDraft,32,inputStyle);if(GUI.Button(new Rect(605,82,90,27),"RENAME",buttonStyle))Send("rename",0,new Vector3(),nameDraft);
// The socket button toggles the gun shop. Fire rate is shown as 1 divided by the interval; for
// example, an interval of 0.25 s shows 4.00 / s.
string socket=!hasGun?"+\nEMPTY WEAPON\nSOCKET":gun!=null?gun.name+"\n[ weapon slot ]":"ITEM #"+t.weapon.ItemID+"\n[ weapon slot ]";if(GUI.Button(new Rect(255,118,135,96),socket,slotStyle))socketOpen=!socketOpen;GUI.Label(new Rect(410,118,285,100),!hasGun?"Click the socket to buy a gun.":gun==null?"A gun is fitted, but its base-game prefab is unavailable. Its saved item ID is "+t.weapon.ItemID+".":"Range: "+Rules.Radius(gun.kind,t.level).ToString("0.0")+" m   •   Damage: "+Rules.Damage(gun.Damage(t.weapon),t.level)+" / shot\nReload: "+Rules.ReloadSeconds(gun.reload,t.level).ToString("0.00")+" s   •   Fire rate: "+(1f/Rules.Interval(gun.kind,t.level)).ToString("0.00")+" / s\nMagazine: "+gun.Magazine(t.weapon),bodyStyle);
// REMOVE GUN is disabled when the fitted gun's prefab is not in the catalog.
GUI.enabled=!hasGun||gun!=null;if(hasGun&&GUI.Button(new Rect(255,222,135,27),"REMOVE GUN",dangerButton))Send("unequip");GUI.enabled=true;
if(GUI.Button(new Rect(410,222,285,30),t.deployed?"RECALL TURRET":"DEPLOY ON TARGET SURFACE",accentButton)){if(t.deployed)Send("recall");else DeploySelected();}
// While the shop is open it replaces the rest of the panel. The equipped gun's row is disabled,
// and buying closes the shop.
if(socketOpen){GUI.Label(new Rect(255,267,440,28),hasGun?"BUY A REPLACEMENT GUN":"BUY A GUN",bodyStyle);gunScroll=GUI.BeginScrollView(new Rect(255,298,440,246),gunScroll,new Rect(0,0,416,Mathf.Max(238,Guns.Count*47)));if(Guns.Count==0)GUI.Label(new Rect(0,0,400,60),"No supported guns found.",bodyStyle);for(int i=0;i<Guns.Count;i++){Gun g=Guns[i];bool equippedGun=hasGun&&t.weapon.ItemID==g.prefab.ID;GUI.enabled=!equippedGun;string label=g.name+"  •  "+Rules.Radius(g.kind,t.level).ToString("0")+" m  •  "+(equippedGun?"EQUIPPED — no charge":"$"+g.price.ToString("N0"));if(GUI.Button(new Rect(0,i*47,412,41),label,equippedGun?selectedButton:accentButton)){Send("buygun",g.prefab.ID);socketOpen=false;}}GUI.enabled=true;GUI.EndScrollView();return;}
// The upgrade button is disabled once the level reaches Rules.MaxLevel.
GUI.Label(new Rect(255,268,440,26),"UPGRADES: "+t.level+" / 10",bodyStyle);GUI.enabled=t.level<Rules.MaxLevel;if(GUI.Button(new Rect(255,298,440,36),t.level<Rules.MaxLevel?"INSTALL LEVEL "+(t.level+1)+"  //  $"+Rules.UpgradePrice(t.level).ToString("N0"):"MAXIMUM LEVEL INSTALLED",accentButton))Send("upgrade");GUI.enabled=true;GUI.Label(new Rect(255,340,440,30),"Compounds each level: +10% damage, reload and fire rate; +5% range.",bodyStyle);
// The tier index is clamped to 0–2 for the label, and the button is disabled at tier 2.
GUI.Label(new Rect(255,373,440,26),"AUTO-AIM TIER "+(t.tier+1)+": "+(new[]{"SEAGULLS","SEAGULLS + FISH","SEAGULLS + FISH + BOSSES"}[Mathf.Clamp(t.tier,0,2)]),bodyStyle);GUI.enabled=t.tier<2;if(GUI.Button(new Rect(255,402,440,34),t.tier==0?"UNLOCK FISH TARGETING  //  $20,000":t.tier==1?"UNLOCK BOSS TARGETING  //  $100,000":"ALL TARGETING TIERS ONLINE",accentButton))Send("tier");GUI.enabled=true;
// The toggle shows safety as the inverse of friendlyFire, so a click makes the two equal. Turning
// safety on sends argument 0 at once, while turning it off only asks for confirmation.
bool safety=GUI.Toggle(new Rect(255,442,440,27),!t.friendlyFire,"FRIENDLY-FIRE SAFETY  //  PROTECT PLAYERS",toggleStyle);if(safety==t.friendlyFire){if(safety)Send("friendlyfire",0);else confirmAction="friendlyfire";}
// Selling needs an empty socket. CONFIRM sends the pending action, with argument 1 only for
// friendly fire, and CANCEL returns early to skip the status line for that frame.
int refund=Rules.ResaleValue(t.purchasePrice,t.level,t.tier);GUI.enabled=!hasGun;if(GUI.Button(new Rect(255,476,440,29),!hasGun?"SELL TURRET  //  $"+refund.ToString("N0"):"REMOVE GUN BEFORE DECOMMISSION",dangerButton))confirmAction="sell";GUI.enabled=true;if(confirmAction!=""){GUI.Label(new Rect(255,509,440,25),confirmAction=="friendlyfire"?"Enable friendly fire, are you sure?":"Sell this empty turret for $"+refund.ToString("N0")+"?",bodyStyle);if(GUI.Button(new Rect(255,537,210,23),"CONFIRM",dangerButton)){Send(confirmAction,confirmAction=="friendlyfire"?1:0);confirmAction="";}if(GUI.Button(new Rect(485,537,210,23),"CANCEL",buttonStyle)){confirmAction="";return;}}else{GUI.Label(new Rect(255,511,440,45),t.deployed?t.combatStatus+" | Ammo: "+t.ammo+" | Unlimited reserve":"Hold E to deploy onto a nearby surface.",bodyStyle);}
}
/// <summary>
/// Picks a loose kit that has a record, aiming at a point 0.5 m along the kit's up axis. The point
/// must be within range and within about 37° of the view direction (dot at least 0.8). Near-equal
/// scores, within 0.01, prefer the closer kit, and the first ray hit other than the player must
/// belong to the kit itself.
/// </summary>
Item FocusedTurret(float range){Player player=Player.LocalPlayer;if(player==null||player.CamObject==null)return null;Vector3 origin=player.CamObject.position,forward=player.CamObject.forward;Item best=null;float bestScore=.8f,bestDistance=range;
foreach(KitVisual visual in UnityEngine.Object.FindObjectsByType<KitVisual>()){if(visual==null)continue;Item kit=visual.GetComponent<Item>();if(!Kit.Is(kit)||kit.SyncedHolder!=null||Find(Kit.Serial(kit))==null)continue;Vector3 to=kit.transform.position+kit.transform.up*.5f-origin;float distance=to.magnitude;if(distance<.01f||distance>range)continue;float score=Vector3.Dot(forward,to/distance);if(score<bestScore)continue;if(Mathf.Abs(score-bestScore)<.01f&&distance>=bestDistance)continue;bool blocked=false;foreach(RaycastHit h in Physics.RaycastAll(origin,to/distance,distance,~0,QueryTriggerInteraction.Ignore).OrderBy(x=>x.distance)){if(h.collider.GetComponentInParent<Player>()==player)continue;if(h.collider.GetComponentInParent<Item>()!=kit)blocked=true;break;}if(!blocked){best=kit;bestScore=score;bestDistance=distance;}}return best;}
/// <summary>
/// The label shows only with the console closed, the player alive, the game unpaused, and a known
/// turret focused within 6 m.
/// </summary>
void DrawTurretLabel(){Player player=Player.LocalPlayer;if(Open||player==null||player.Dying.IsDead||PauseManager.IsPaused)return;Item focused=FocusedTurret(6f);if(focused==null)return;TurretData t=Find(Kit.Serial(focused));if(t==null)return;if(turretLabelStyle==null){turretLabelStyle=new GUIStyle(GUI.skin.box){fontSize=15,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,wordWrap=false};turretLabelStyle.normal.textColor=Color.white;}
string owner=String.IsNullOrWhiteSpace(t.ownerName)?t.owner.ToString():t.ownerName;string text=t.DisplayName+"   |   Owner: "+owner;GUI.Box(new Rect(Screen.width/2f-300,Screen.height*.73f-62,600,54),text,turretLabelStyle);}
/// <summary>
/// True only for a kit with no holder whose record is deployed; false whenever the plugin instance
/// is gone.
/// </summary>
public static bool IsDeployed(Item item)=>Instance!=null&&Kit.Is(item)&&item.SyncedHolder==null&&(Instance.Find(Kit.Serial(item))?.deployed??false);
// Turret interaction is a hold, not a press: a held kit is deployed, a focused
// loose turret is picked up.
Item InteractionTarget(out bool deploy){deploy=false;Player player=Player.LocalPlayer;if(player==null||Open||player.BlockInputs||player.Dying.IsDead)return null;Item held=player.Holding.HeldItem;if(Kit.Is(held)){deploy=true;return held;}return FocusedTurret(4f);}
/// <summary>
/// Stays true after a hold has fired until E is released, so the same press is still captured while
/// the reply arrives.
/// </summary>
public bool CapturesInteract()=>InteractionTarget(out bool _)!=null||holdFired;
// Deployment uses the player's crosshair.
bool CrosshairSurface(Item held,out RaycastHit surface){
// Client-side counterpart of Ground, used to choose the point sent with deploy.
surface=new RaycastHit();Player player=Player.LocalPlayer;if(player==null)return false;
// Hits are checked nearest first along the camera's forward direction, up to 8 m.
foreach(RaycastHit candidate in Physics.RaycastAll(player.CamObject.position,player.CamObject.forward,8f,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){
// The player's own colliders and the held kit are passed over.
if(candidate.collider.GetComponentInParent<Player>()==player||candidate.collider.GetComponentInParent<Item>()==held)continue;
// The first other hit decides: water or a disallowed slope ends the search, with no further hits
// tried.
if(candidate.collider.gameObject.layer==LayerMask.NameToLayer("Water")||!Rules.SurfaceAllowed(candidate.normal.y))return false;
surface=candidate;return true;}
return false;}
/// <summary>
/// Deploys only when the held kit is the selected one and the crosshair finds a surface; the host
/// validates the point and normal again in Ground.
/// </summary>
public void DeploySelected(){Player player=Player.LocalPlayer;Item held=player==null?null:player.Holding.HeldItem;if(!Kit.Is(held)||Kit.Serial(held)!=Selected){Status="Hold the selected turret, then look at a surface within 8 metres.";return;}RaycastHit surface;if(!CrosshairSurface(held,out surface)){Status="Look at an upward-facing surface within 8 metres.";return;}Send("deploy",0,surface.point,null,surface.normal);}
// Holding E for one second on a turret sends exactly one command per hold.
void UpdateHoldInteraction()
{
    bool deploy;
    Item target=InteractionTarget(out deploy);
    Keyboard keyboard=Keyboard.current;
    // Releasing E clears all hold state, so the next press can send a new command.
    if(keyboard==null||!keyboard.eKey.isPressed)
    {
        holdSerial=0;holdFired=false;holdAction=null;
        return;
    }
    // After a hold has fired, nothing more is sent until E is released.
    if(holdFired)
        return;
    // A serial of 0 means there is nothing to act on, which cancels the hold timer.
    int serial=Kit.Serial(target);
    string action=deploy?"deploy":"pickup";
    if(serial==0)
    {
        holdSerial=0;holdAction=null;return;
    }
    // A new target or a switch between deploy and pickup restarts the one-second timer.
    if(serial!=holdSerial||action!=holdAction)
    {
        holdSerial=serial;holdAction=action;holdStart=Time.unscaledTime;
    }
    // For example, starting at t = 10.0 s, the command is sent on the first frame at or after t =
    // 11.0 s.
    if(Time.unscaledTime-holdStart<1f)
        return;
    holdFired=true;
    // Send and DeploySelected both act on Selected, so it must point at the held or focused kit
    // before either runs.
    Selected=serial;
    if(deploy)
        DeploySelected();
    else
        Send(action);
}

void DrawInteractionHint()
{
    if(Open)return;
    bool deploy;
    Item target=InteractionTarget(out deploy);
    // After firing, the hint stays visible even without a target so the host's reply can be read.
    if(target==null&&!holdFired)return;
    // Once fired, the hint shows Status, which the host's reply updates.
    string text=holdFired?Status:"Hold E to "+(deploy?"deploy turret":"pick up turret");
    if(!holdFired&&holdSerial!=0)
        text+="  "+Mathf.Clamp01(Time.unscaledTime-holdStart).ToString("P0");
    GUI.Box(new Rect(Screen.width/2f-220,Screen.height*.72f,440,40),text);
}
}}
