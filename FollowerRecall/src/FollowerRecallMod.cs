/*
 * Recalls the tamed creatures following the local player to level ground within 3 metres of them,
 * with the host deciding which creatures move. On a key or gamepad press, Update samples landing
 * points and the player's loaded followers, encodes them, and sends them to the host, or handles
 * them directly when this instance is the server. HandleRequest checks the sender, selects
 * followers among all world objects, moves each object's stored position, hands ownership to the
 * requester and broadcasts batches that every peer stores as Recall entries. Update then applies
 * pending entries to loaded creatures, and a Harmony prefix keeps their targeting off until each
 * entry expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Zenberen.FollowerCommands
{
    [BepInPlugin(PluginGuid, "Follower Recall", "1.0.1")]
    public sealed class FollowerRecallPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zenberen.FollowerRecall";
        /// <summary>
        /// Host and clients must register identical RPC names; if the host lacks them a client's
        /// request is never answered and the 8 second timeout in Update logs a warning.
        /// </summary>
        internal const string RequestRpc = "Zenberen_FollowerCommands_RecallRequest_v100";
        internal const string ApplyRpc = "Zenberen_FollowerCommands_RecallApply_v100";
        internal const string ResultRpc = "Zenberen_FollowerCommands_RecallResult_v100";
        /// <summary>
        /// Compared squared in WithinRadius and enforced both when landing points are built and
        /// again when the host decodes them.
        /// </summary>
        internal const float Radius = 3.0f;
        internal static FollowerRecallPlugin Instance;
        /// <summary>
        /// Resolved once when the class initializes; FindField and FindMethod throw on an absent
        /// name, so a missing member fails type initialization instead of surfacing as a null
        /// later.
        /// </summary>
        private static readonly FieldInfo ObjectsField = FindField(typeof(ZDOMan), "m_objectsByID");
        private static readonly FieldInfo TargetCreatureField = FindField(typeof(MonsterAI), "m_targetCreature");
        private static readonly MethodInfo AlertMethod = FindMethod(typeof(MonsterAI), "SetAlerted");
        private static readonly MethodInfo GroundMethod = FindMethod(typeof(Character), "ResetGroundContact");
        private static readonly FieldInfo TargetStaticField = FindField(typeof(MonsterAI), "m_targetStatic");
        /// <summary>
        /// ApplyToInstance indexes these dictionaries by the same literal names, so any name used
        /// there must also appear in these arrays or the lookup throws.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> CharacterFields = new[]
        {
            "m_maxAirAltitude", "m_lastGroundTouch", "m_fallTimer", "m_pushForce", "m_rootMotion", "m_moveDir"
        }.ToDictionary(n => n, n => FindField(typeof(Character), n));
        private static readonly Dictionary<string, FieldInfo> SyncFields = new[]
        {
            "m_targetPosTimer", "m_haveTempRelPos", "m_positionCached", "m_velocityCached", "m_lastLocalVelocity"
        }.ToDictionary(n => n, n => FindField(typeof(ZSyncTransform), n));
        private ConfigEntry<KeyboardShortcut> shortcut;
        private Harmony harmony;
        private ZRoutedRpc registeredRpc;
        /// <summary>
        /// Earliest unscaled time at which another press is accepted, set 0.2 seconds after each
        /// accepted press.
        /// </summary>
        private float nextPress;
        /// <summary>
        /// Pending recalls keyed by object id, kept on both host and clients; SuppressTarget reads
        /// it to decide whether a creature's targeting is skipped.
        /// </summary>
        private readonly Dictionary<ZDOID, Recall> recalls = new Dictionary<ZDOID, Recall>();
        /// <summary>
        /// Host side: last accepted request time per sender UID, used for the 0.15 second throttle.
        /// </summary>
        private readonly Dictionary<long, float> lastRequest = new Dictionary<long, float>();
        /// <summary>
        /// -1 means no request is outstanding; otherwise the unscaled time a client sent its
        /// request.
        /// </summary>
        private float awaitingSince = -1f;

        /// <summary>
        /// DeclaredOnly limits each lookup to a single type, so the loop climbs the base types
        /// until it reaches the type that declares the field.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                var field = current.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return field;
            }
            throw new MissingFieldException(type.FullName, name);
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                var method = current.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (method != null) return method;
            }
            throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Writes player id, origin, point count, points, loaded count and loaded ids, in the exact
        /// order DecodeRequest reads them.
        /// </summary>
        internal static ZPackage EncodeRequest(ZDOID player, Vector3 origin, List<Vector3> points, List<ZDOID> loaded)
        {
            var package = new ZPackage();
            package.Write(player);
            package.Write(origin);
            package.Write(points.Count);
            foreach (var point in points) package.Write(point);
            package.Write(loaded.Count);
            foreach (var id in loaded) package.Write(id);
            return package;
        }

        internal static RecallRequest DecodeRequest(ZPackage package)
        {
            // The read position is rewound to 0 so decoding always starts at the package header.
            if (package == null) throw new ArgumentNullException("package");
            package.SetPos(0);
            var request = new RecallRequest();
            request.Player = package.ReadZDOID();
            request.Origin = package.ReadVector3();
            var count = package.ReadInt();
            // At least one point is required because HandleRequest picks points by index modulo
            // the count; BuildLandingPoints itself yields at most 48.
            if (count < 1 || count > 64) throw new ArgumentException("Invalid destination count.");
            request.Points = new List<Vector3>(count);
            for (var i = 0; i < count; i++)
            {
                var point = package.ReadVector3();
                // A single point farther than 3 metres from the origin rejects the entire request.
                if (!WithinRadius(request.Origin, point)) throw new ArgumentException("Destination exceeds 3 metres.");
                request.Points.Add(point);
            }
            var loadedCount = package.ReadInt();
            // Bounds the count by the remaining bytes divided by 12, one id per 12 bytes; with 120
            // bytes left at most 10 ids are accepted, so an inflated count fails before any
            // reading.
            if (loadedCount < 0 || loadedCount > 100000 || loadedCount > (package.Size() - package.GetPos()) / 12)
                throw new ArgumentException("Invalid loaded follower count.");
            // A set, so repeated ids collapse into one entry.
            request.Loaded = new HashSet<ZDOID>();
            for (var i = 0; i < loadedCount; i++) request.Loaded.Add(package.ReadZDOID());
            return request;
        }

        private void Awake()
        {
            Instance = this;
            shortcut = Config.Bind("General", "RecallShortcut",
                new KeyboardShortcut(KeyCode.H),
                "Teleport every tamed creature following you into a 3 metre radius. No source-distance limit. Host/server must also install this version.");
            harmony = new Harmony("zenberen.followercommands.recall");
            // Applies every Harmony patch class in this assembly, including RecallCombatPatch.
            harmony.PatchAll(typeof(FollowerRecallPlugin).Assembly);
            Logger.LogInfo("Follower Recall 1.0.1 loaded (H or LT+A; 3m; no on-screen recall notifications).");
        }

        /// <summary>
        /// Unpatches and clears static state so that a later instance starts without leftover
        /// recalls or gamepad state.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
            recalls.Clear();
            NativeGamepad.Reset();
            CommandState.Reset();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Runs before the early return below so the gamepad is sampled every frame, even
            // outside a world.
            var nativeRecall = NativeGamepad.ConsumeRecall();
            // Cheap each frame; handlers are registered again only when ZRoutedRpc.instance is a
            // different object than before.
            RegisterRpcs();
            // With no network managers, all per-session state is dropped.
            if (ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                recalls.Clear();
                lastRequest.Clear();
                awaitingSince = -1f;
                CommandState.Reset();
                return;
            }

            // Iterates a copy so expired entries can be removed inside the loop.
            foreach (var recall in recalls.Values.ToArray())
            {
                // Entries expire 5 seconds after creation whether or not they were applied.
                if (Time.unscaledTime >= recall.Expires)
                {
                    recalls.Remove(recall.Id);
                    continue;
                }
                if (recall.Applied) continue;
                var zdo = ZDOMan.instance.GetZDO(recall.Id);
                if (zdo == null) continue;
                try
                {
                    // Moves the stored position once per entry even before the creature is loaded;
                    // the loaded instance is updated on a later frame once FindInstance returns
                    // it.
                    PrepareRecall(zdo, recall);
                    var instance = ZNetScene.instance.FindInstance(recall.Id);
                    if (instance == null) continue;
                    var creature = instance.GetComponent<Character>();
                    // Missing or dead characters are marked applied so they are not retried every
                    // frame.
                    if (creature == null || creature.IsDead()) { recall.Applied = true; continue; }
                    ApplyLoadedRecall(creature, recall);
                }
                catch (Exception exception)
                {
                    // A failure also marks the entry applied, which stops the retry while the
                    // entry waits to expire.
                    recall.Applied = true;
                    Logger.LogError("Recall synchronization failed for " + recall.Id + ": " + exception.GetBaseException());
                }
            }

            var player = Player.m_localPlayer;
            // More than 8 seconds without HandleResult clears the wait and logs a warning.
            if (awaitingSince >= 0f && Time.unscaledTime - awaitingSince > 8f)
            {
                awaitingSince = -1f;
                Logger.LogWarning("Recall request timed out. Verify that the host has Follower Commands installed.");
            }
            // A press counts if either the keyboard shortcut or the gamepad combination fired and
            // the 0.2 second cooldown has passed.
            if (player == null || ((!shortcut.Value.IsDown() && !nativeRecall) || Time.unscaledTime < nextPress)) return;
            if (!NativeGamepad.CanTakeInput(player)) return;
            nextPress = Time.unscaledTime + 0.2f;
            // Stamps this frame so CommandState.BeginAdvance in the same frame returns false, and
            // closes any open advance window.
            CommandState.Recall(Time.frameCount);
            var landing = BuildLandingPoints(player.transform.position);
            var followers = new List<ZDOID>();
            // Lists only followers loaded on this client whose follow target is this player; the
            // host uses this Loaded set for creatures it has no instance of.
            foreach (var creature in Character.GetAllCharacters())
            {
                if (creature == null || !creature.IsTamed() || creature.IsDead()) continue;
                var monster = creature.GetComponent<MonsterAI>();
                if (monster != null && monster.GetFollowTarget() == player.gameObject)
                    followers.Add(creature.GetZDOID());
            }
            var request = EncodeRequest(player.GetZDOID(), player.transform.position, landing, followers);
            // The host handles its own request locally, with its own UID as sender; a client
            // records the send time and routes the request to the server.
            if (ZNet.instance.IsServer()) HandleRequest(ZNet.GetUID(), request);
            else { awaitingSince = Time.unscaledTime; ZRoutedRpc.instance.InvokeRoutedRPC(GetServerId(), RequestRpc, request); }
        }


        private void RegisterRpcs()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, registeredRpc)) return;
            registeredRpc = rpc;
            rpc.Register<ZPackage>(RequestRpc, HandleRequest);
            rpc.Register<ZPackage>(ApplyRpc, HandleApply);
            rpc.Register<int>(ResultRpc, HandleResult);
        }

        internal static bool IsFinite(Vector3 point)
        {
            return !(float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) ||
                     float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z));
        }

        /// <summary>
        /// Matches by stored follow name with an ordinal comparison; an empty player name never
        /// matches, and a missing health value defaults to 1 and counts as alive.
        /// </summary>
        internal static bool IsSavedFollower(ZDO zdo, string playerName)
        {
            return zdo != null && zdo.GetBool(ZDOVars.s_tamed, false) && !zdo.GetBool(ZDOVars.s_dead, false) &&
                   zdo.GetFloat(ZDOVars.s_health, 1f) > 0f && !string.IsNullOrEmpty(playerName) &&
                   string.Equals(zdo.GetString(ZDOVars.s_follow, string.Empty), playerName, StringComparison.Ordinal);
        }

        internal static bool WithinRadius(Vector3 origin, Vector3 point)
        {
            return IsFinite(origin) && IsFinite(point) && (point - origin).sqrMagnitude <= Radius * Radius;
        }

        private void HandleRequest(long sender, ZPackage package)
        {
            // Only the server resolves requests; any other instance ignores them.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            try
            {
                var request = DecodeRequest(package);
                var playerID = request.Player;
                var peer = ZNet.instance.GetPeer(sender);
                // The requested player must be the sender's own character: the local player on the
                // host, or the peer's character id for a remote sender.
                if (sender == ZNet.GetUID())
                {
                    if (Player.m_localPlayer == null || Player.m_localPlayer.GetZDOID() != playerID) return;
                }
                else if (peer == null || peer.m_characterID != playerID) return;
                float lastSeen;
                // Only accepted requests update the time; e.g. accepted at 10.00 s, one at 10.10 s
                // is dropped, and one at 10.20 s is accepted.
                if (lastRequest.TryGetValue(sender, out lastSeen) && Time.unscaledTime - lastSeen < 0.15f) return;
                lastRequest[sender] = Time.unscaledTime;
                var playerZDO = ZDOMan.instance.GetZDO(playerID);
                if (playerZDO == null || playerZDO.GetBool(ZDOVars.s_dead, false)) return;
                var playerName = playerZDO.GetString(ZDOVars.s_playerName, string.Empty);
                if (string.IsNullOrEmpty(playerName)) return;
                var origin = request.Origin;
                // The origin must lie within 10 metres of the player's stored position, so
                // destinations end up at most 13 metres from it.
                if (!IsFinite(origin) || (origin - playerZDO.GetPosition()).sqrMagnitude > 10.0f * 10.0f) return;

                var points = request.Points;
                var objects = ObjectsField.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
                if (objects == null) throw new InvalidOperationException("Cannot enumerate world ZDOs.");
                var selected = new List<ZDO>();
                // MonsterAI holds its follow target only on the loaded instance. Enumerate every ZDO so
                // followers whose distant owner disconnected still recall through their saved follow name.
                foreach (var zdo in objects.Values)
                {
                    if (!zdo.GetBool(ZDOVars.s_tamed, false) || zdo.GetBool(ZDOVars.s_dead, false) || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
                    var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                    var monster = instance == null ? null : instance.GetComponent<MonsterAI>();
                    var followTarget = monster == null ? null : monster.GetFollowTarget();
                    // A loaded follow target decides on its own; only without one does the saved
                    // follow name count.
                    var selectedNow = followTarget != null
                        ? followTarget.GetComponent<Player>() != null && followTarget.GetComponent<Player>().GetZDOID() == playerID
                        : IsSavedFollower(zdo, playerName);
                    // The client's Loaded list counts only when no follow target was found here,
                    // the requester owns the object and the requester named it.
                    if (!selectedNow && followTarget == null && zdo.GetOwner() == sender && request.Loaded.Contains(zdo.m_uid))
                        selectedNow = true;
                    if (selectedNow) selected.Add(zdo);
                }
                var count = 0;
                var batch = new List<Recall>();
                for (var index = 0; index < selected.Count; index++)
                {
                    var zdo = selected[index];
                    // Points are reused in turn; with 5 points and 7 followers, the sixth and
                    // seventh followers land on points 0 and 1.
                    var point = points[index % points.Count];
                    var recall = new Recall { Id = zdo.m_uid, Player = playerID, Destination = point, Expires = Time.unscaledTime + 5f };
                    // Kept so that ownership returns to the previous owner if the recall throws.
                    var previousOwner = zdo.GetOwner();
                    var applied = false;
                    try
                    {
                        // Take ownership before writing position fields, so the previous owner
                        // cannot overwrite the destination.
                        zdo.SetOwner(ZNet.GetUID());
                        PrepareRecall(zdo, recall);
                        // Storing the follow name lets IsSavedFollower select this creature on
                        // later requests even where it is not loaded.
                        zdo.Set(ZDOVars.s_follow, playerName);
                        zdo.Set(ZDOVars.s_patrol, false);
                        // Recorded before the instance update so SuppressTarget already sees the
                        // entry.
                        recalls[recall.Id] = recall;
                        applied = true;
                        var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                        var creature = instance == null ? null : instance.GetComponent<Character>();
                        if (creature != null) ApplyLoadedRecall(creature, recall);
                    }
                    catch (Exception exception)
                    {
                        Logger.LogError("Recall failed for " + zdo.m_uid + ": " + exception.GetBaseException());
                    }
                    finally
                    {
                        // On success the requester becomes owner; ForceSendZDO pushes the changed
                        // object to peers right away.
                        zdo.SetOwner(applied ? sender : previousOwner);
                        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                    }
                    if (!applied) continue;
                    count++;
                    batch.Add(recall);
                    // Batches are flushed at 128, the most DecodeApply accepts in one packet.
                    if (batch.Count == 128) { Broadcast(batch); batch.Clear(); }
                }
                if (batch.Count > 0) Broadcast(batch);
                // The host reports its own count locally; remote senders get it through ResultRpc,
                // and the catch below sends -1 to signal a failure.
                if (sender == ZNet.GetUID()) HandleResult(sender, count);
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, count);
                Logger.LogInfo("Recalled " + count + " tamed followers for " + playerName + " (world-wide, <=3m).");
            }
            catch (Exception exception)
            {
                Logger.LogError("Recall failed: " + exception);
                if (sender != ZNet.GetUID() && ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, -1);
            }
        }

        /// <summary>
        /// Per entry writes id, player and destination, matching the order DecodeApply reads;
        /// target 0 addresses every peer through ZRoutedRpc.
        /// </summary>
        private void Broadcast(List<Recall> batch)
        {
            var package = new ZPackage();
            package.Write(batch.Count);
            foreach (var recall in batch)
            {
                package.Write(recall.Id);
                package.Write(recall.Player);
                package.Write(recall.Destination);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ApplyRpc, package);
        }

        /// <summary>
        /// Returns 0 when there is no network or no server peer.
        /// </summary>
        private static long GetServerId()
        {
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var server = ZNet.instance.GetServerPeer();
            return server == null ? 0L : server.m_uid;
        }

        /// <summary>
        /// Apply and result messages are accepted only from the sender that GetServerId reports.
        /// </summary>
        private bool FromServer(long sender)
        {
            return ZNet.instance != null && ZRoutedRpc.instance != null && sender == GetServerId();
        }

        private void HandleApply(long sender, ZPackage packet)
        {
            if (!FromServer(sender) || ZDOMan.instance == null) return;
            try
            {
                // DecodeApply finishes before this loop, so one invalid destination discards the
                // entire batch and none of its entries are stored.
                foreach (var recall in DecodeApply(packet, Time.unscaledTime))
                {
                    // On a listen/single-player host the received batch describes the same
                    // recall created during resolution. Keep the existing entry and its Applied state.
                    if (ZNet.instance.IsServer() && recalls.ContainsKey(recall.Id)) continue;
                    recalls[recall.Id] = recall;
                }
            }
            catch (Exception exception) { Logger.LogWarning("Invalid recall synchronization: " + exception.Message); }
        }

        private static List<Recall> DecodeApply(ZPackage packet, float now)
        {
            if (packet == null) throw new ArgumentNullException("packet");
            packet.SetPos(0);
            var count = packet.ReadInt();
            // Each entry takes 36 bytes, two ids and a vector, so a count of 128 needs at least
            // 4608 remaining bytes.
            if (count < 0 || count > 128 || count > (packet.Size() - packet.GetPos()) / 36)
                throw new ArgumentException("Invalid recall synchronization count.");
            var decoded = new List<Recall>(count);
            for (var i = 0; i < count; i++)
            {
                var id = packet.ReadZDOID();
                var player = packet.ReadZDOID();
                var destination = packet.ReadVector3();
                if (!IsFinite(destination)) throw new ArgumentException("Invalid recall destination.");
                // Expiry is counted from when this peer decoded the batch, not from when the host
                // created it.
                decoded.Add(new Recall { Id = id, Player = player, Destination = destination, Expires = now + 5.0f });
            }
            return decoded;
        }

        private void HandleResult(long sender, int count)
        {
            // Any result ends the wait; a negative count means the host caught an exception.
            if (!FromServer(sender)) return;
            awaitingSince = -1f;
            if (count < 0) Logger.LogWarning("Host reported a recall failure. See the host's BepInEx log.");
        }

        /// <summary>
        /// The position is set for every caller, but velocities and the sync-transform connection
        /// are cleared only by the owner, which is why HandleRequest takes ownership first; the
        /// Prepared flag makes repeat calls do nothing.
        /// </summary>
        private static void PrepareRecall(ZDO zdo, Recall recall)
        {
            if (recall.Prepared) return;
            zdo.SetPosition(recall.Destination);
            if (zdo.IsOwner())
            {
                zdo.Set(ZDOVars.s_velHash, Vector3.zero);
                zdo.Set(ZDOVars.s_velRelHash, Vector3.zero);
                zdo.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
                zdo.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
                zdo.Set(ZDOVars.s_bodyVelocity, Vector3.zero);
                zdo.SetConnection(ZDOExtraData.ConnectionType.SyncTransform, ZDOID.None);
            }
            recall.Prepared = true;
        }

        /// <summary>
        /// Applied is set before the update so an instance update that throws is not retried.
        /// </summary>
        private void ApplyLoadedRecall(Character creature, Recall recall)
        {
            recall.Applied = true;
            try { ApplyToInstance(creature, recall); }
            catch (Exception exception)
            {
                Logger.LogError("Recall instance update failed for " + recall.Id + ": " + exception.GetBaseException());
            }
        }

        /// <summary>
        /// Builds up to 48 candidates around the origin, keeping those on ground no steeper than 60
        /// degrees, inside the radius and with room for a small capsule.
        /// </summary>
        private static List<Vector3> BuildLandingPoints(Vector3 origin)
        {
            var points = new List<Vector3>();
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // Prefer level, unobstructed ground around the player; fall back to the player's position.
            for (var i = 0; i < 48; i++)
            {
                // Each candidate turns a further fixed angle step from the one before, so
                // successive samples spread around the player.
                var angle = i * 2.39996323f;
                // Distances cycle through four rings: i = 0 gives 1.35 m and i = 3 gives 1.35 + 3
                // × 0.4 = 2.55 m, below the 3 m radius.
                var distance = 1.35f + (i % 4) * 0.4f;
                var candidate = origin + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                RaycastHit hit;
                // The ray starts 1.4 m above the candidate and reaches 2.4 m below it, so ground
                // outside that height band is skipped.
                if (!Physics.Raycast(candidate + Vector3.up * 1.4f, Vector3.down, out hit, 3.8f, mask, QueryTriggerInteraction.Ignore))
                    continue;
                if (hit.normal.y < 0.5f) continue;
                // Lifting the point 0.10 m above the hit can push it past the radius, hence the
                // check after it.
                candidate.y = hit.point.y + 0.10f;
                if (!WithinRadius(origin, candidate)) continue;
                // A capsule of radius 0.25 m from 0.3 m to 0.9 m above the point rejects spots
                // blocked by solid geometry.
                if (Physics.CheckCapsule(candidate + Vector3.up * 0.3f, candidate + Vector3.up * 0.9f,
                    0.25f, mask, QueryTriggerInteraction.Ignore)) continue;
                points.Add(candidate);
            }
            // The fallback sits 0.15 m above the origin, still within the radius.
            if (points.Count == 0) points.Add(origin + Vector3.up * 0.15f);
            return points;
        }

        private static void ApplyToInstance(Character creature, Recall recall)
        {
            // Both the transform and the rigidbody are moved, and velocities are cleared only on
            // non-kinematic bodies.
            creature.transform.position = recall.Destination;
            var body = creature.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = recall.Destination;
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                body.WakeUp();
            }
            // Sets the airborne altitude to the destination height and zeroes the fall, push,
            // root-motion and movement values after the move.
            CharacterFields["m_maxAirAltitude"].SetValue(creature, recall.Destination.y);
            CharacterFields["m_lastGroundTouch"].SetValue(creature, 0f);
            CharacterFields["m_fallTimer"].SetValue(creature, 0f);
            CharacterFields["m_pushForce"].SetValue(creature, Vector3.zero);
            CharacterFields["m_rootMotion"].SetValue(creature, Vector3.zero);
            CharacterFields["m_moveDir"].SetValue(creature, Vector3.zero);
            GroundMethod.Invoke(creature, null);

            var monster = creature.GetComponent<MonsterAI>();
            if (monster != null)
            {
                // Targets and the patrol point are reset only on the owner; the follow target is
                // set on any peer where the player instance is loaded.
                if (creature.IsOwner()) { ClearTarget(monster); monster.ResetPatrolPoint(); }
                var player = ZNetScene.instance.FindInstance(recall.Player);
                if (player != null) monster.SetFollowTarget(player);
            }
            var sync = creature.GetComponent<ZSyncTransform>();
            if (sync != null)
            {
                // Overwrites the sync component's cached position and velocities with the
                // destination and zero.
                SyncFields["m_targetPosTimer"].SetValue(sync, 0f);
                SyncFields["m_haveTempRelPos"].SetValue(sync, false);
                SyncFields["m_positionCached"].SetValue(sync, recall.Destination);
                SyncFields["m_velocityCached"].SetValue(sync, Vector3.zero);
                SyncFields["m_lastLocalVelocity"].SetValue(sync, Vector3.zero);
                // Make Valheim's next network synchronization observe the already applied destination.
                if (creature.IsOwner()) sync.SyncNow();
            }
        }

        /// <summary>
        /// Returns true only for a valid, owned, tamed creature with an unexpired recall, clearing
        /// its targets each time it is asked.
        /// </summary>
        internal static bool SuppressTarget(MonsterAI ai)
        {
            if (Instance == null || ai == null) return false;
            var netView = ai.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid() || !netView.IsOwner()) return false;
            Recall recall;
            if (!Instance.recalls.TryGetValue(netView.GetZDO().m_uid, out recall) || Time.unscaledTime >= recall.Expires) return false;
            var creature = ai.GetComponent<Character>();
            if (creature == null || !creature.IsTamed()) return false;
            ClearTarget(ai);
            return true;
        }

        private static void ClearTarget(MonsterAI ai)
        {
            TargetCreatureField.SetValue(ai, null);
            TargetStaticField.SetValue(ai, null);
            AlertMethod.Invoke(ai, new object[] { false });
        }

        private sealed class Recall
        {
            internal ZDOID Id;
            internal ZDOID Player;
            internal Vector3 Destination;
            internal float Expires;
            internal bool Prepared;
            internal bool Applied;
        }

        internal sealed class RecallRequest
        {
            internal ZDOID Player;
            internal Vector3 Origin;
            internal List<Vector3> Points;
            internal HashSet<ZDOID> Loaded;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class RecallCombatPatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips MonsterAI.UpdateTarget, so targeting stays
        /// off while SuppressTarget returns true.
        /// </summary>
        private static bool Prefix(MonsterAI __instance) { return !FollowerRecallPlugin.SuppressTarget(__instance); }
    }

    /// <summary>
    /// Reads the physical gamepad buttons for the LT+X and LT+A combinations.
    /// </summary>
    public static class NativeGamepad
    {
        private static readonly ComboState State = new ComboState();
        /// <summary>
        /// Null when Player declares no TakeInput method, in which case CanTakeInput always returns
        /// false.
        /// </summary>
        private static readonly MethodInfo TakeInputMethod = typeof(Player).GetMethod(
            "TakeInput", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static bool ConsumeAdvance()
        {
            SampleNative();
            return State.TakeAdvance();
        }

        public static bool ConsumeRecall()
        {
            SampleNative();
            return State.TakeRecall();
        }

        public static void Reset()
        {
            State.Reset();
        }

        public static bool CanTakeInput(Player player)
        {
            // Exceptions thrown inside TakeInput are reported as false rather than propagated.
            if (player == null || player.IsDead() || player.IsTeleporting() || Hud.instance == null || TakeInputMethod == null)
                return false;
            try { return (bool)TakeInputMethod.Invoke(player, null); }
            catch (TargetInvocationException) { return false; }
        }

        internal static void SampleNative()
        {
            bool enabled, allowed, triggerHeld, advanceHeld, recallHeld;
            ReadPhysical(out enabled, out allowed, out triggerHeld, out advanceHeld, out recallHeld);
            State.Sample(Time.frameCount,
                enabled, allowed, triggerHeld, advanceHeld, recallHeld);
        }

        private static void ReadPhysical(out bool enabled, out bool allowed,
            out bool triggerHeld, out bool advanceHeld, out bool recallHeld)
        {
            // When the gamepad is off, every output stays false and the buttons are not read.
            enabled = ZInput.instance != null && ZInput.IsGamepadEnabled();
            allowed = false;
            triggerHeld = false;
            advanceHeld = false;
            recallHeld = false;
            if (!enabled)
                return;

            triggerHeld = ReadHeld("JoyLTrigger");
            advanceHeld = ReadHeld("JoyButtonX");
            recallHeld = ReadHeld("JoyButtonA");
            allowed = CanTakeInput(Player.m_localPlayer);
        }

        private static bool ReadHeld(string name)
        {
            var def = ZInput.instance.GetButtonDef(name);
            return def != null && def.Held;
        }

        /// <summary>
        /// Predicts whether a button bound to a combination path should be suppressed. Advance is eligible
        /// while LT and X are held; Recall while LT and A are held.
        /// </summary>
        internal static bool SuppressNativeButton(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            if (ZInput.instance == null || !ZInput.IsGamepadEnabled())
                return false;
            ZInput.ButtonDef def = ZInput.instance.GetButtonDef(name);
            string path;
            try { path = def == null ? null : def.GetActionPath(true); }
            catch (ArgumentOutOfRangeException) { return false; }
            catch (IndexOutOfRangeException) { return false; }
            // First asks whether the path could be blocked with every flag set, which rules out
            // unrelated buttons before any hardware is read.
            if (!ComboState.BlocksPath(path, true, true, true))
                return false;

            bool enabled, allowed, triggerHeld, advanceHeld, recallHeld;
            ReadPhysical(out enabled, out allowed, out triggerHeld, out advanceHeld, out recallHeld);
            if (!enabled || !allowed)
                return false;

            // Retain the suppression while the current frame already produced a pulse.
            bool advanceEligible = (triggerHeld && advanceHeld) || State.BlockAdvance(Time.frameCount);
            bool recallEligible = (triggerHeld && recallHeld) || State.BlockRecall(Time.frameCount);
            return ComboState.BlocksPath(path, advanceEligible, recallEligible, triggerHeld);
        }
    }
}
