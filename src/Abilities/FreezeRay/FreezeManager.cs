/*
 * Runs a freeze ray. Ray hits arrive in OnRayHit, which tries special handlers in a fixed order;
 * if none claims the target, it adds a FrozenPlayer or FrozenObject entry to one shared list, and
 * a repeat hit on an already frozen object thickens its ice instead. Harmony patches connect this
 * to the game loop: the Simulate prefix pins bodies before each physics step, the TickSimulation
 * postfix calls Tick to count down entries and grace timers, and the PreLevelLoad postfix calls
 * ResetAll. Reference-keyed skip counts make the IsEnabled patches report frozen updatables as
 * disabled. Collision patches drop contacts with frozen objects and send hits on frozen players to
 * break-or-push logic.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay.Combos;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Dondurma isini yonetir: donma kaydi, cisim sabitleme, hasar engelleme,
    /// zaman durmasinda dondurma, isi, bolum gecisinde temizlik.
    /// </summary>
    internal static class FreezeManager
    {
        /// <summary>
        /// Holds both player and object entries. An entry that has Ended stays in the list until
        /// the sweep at the end of Tick, so every lookup below skips Ended entries.
        /// </summary>
        private static readonly List<FrozenEntry> entries = new List<FrozenEntry>();

        // Donma sonrasi oyunculara verilen gecici dokunulmazlik sayaclari.
        private static readonly List<FreezeManager.GraceTimer> graces = new List<FreezeManager.GraceTimer>();

        // Her fizik adimindan once yerine sabitlenen cisimler.
        private static readonly List<IPhysicsCollider> pinned = new List<IPhysicsCollider>();

        // Dondurulmus cisimler, instanceId ile.
        private static readonly Dictionary<int, FrozenObject> objectsById = new Dictionary<int, FrozenObject>();

        /// <summary>Donmus bir cisim var mi?</summary>
        public static bool HasFrozenObjects => objectsById.Count > 0;
        /// <summary>
        /// Overwrites any object already stored under the same instance id, so the latest
        /// registration wins.
        /// </summary>
        internal static void RegisterObject(FrozenObject obj) => objectsById[obj.InstanceId] = obj;
        internal static void UnregisterObject(FrozenObject obj)
        {
            // Removes only when the stored object is this same instance, so an older object that
            // ends cannot remove a newer registration with the same id.
            if (objectsById.TryGetValue(obj.InstanceId, out FrozenObject existing) && existing == obj)
                objectsById.Remove(obj.InstanceId);
        }
        /// <summary>
        /// Ended objects can still sit in the dictionary, but this lookup reports them as null.
        /// </summary>
        public static FrozenObject FindObjectById(int instanceId)
            => objectsById.TryGetValue(instanceId, out FrozenObject o) && !o.Ended ? o : null;

        // Updater'lari durdurulan cisimler, sayacli: her AddSkip bir RemoveSkip
        // ile kalkar, tek kaydin bitmesi digerlerini etkilemez.
        private static readonly Dictionary<MonoUpdatable, int> skipped = new Dictionary<MonoUpdatable, int>(ReferenceComparer<MonoUpdatable>.Instance);
        /// <summary>
        /// Cheap emptiness check the patches use before doing the dictionary lookup.
        /// </summary>
        public static bool HasSkips => skipped.Count > 0;
        public static bool ShouldSkip(MonoUpdatable updatable) => skipped.ContainsKey(updatable);
        internal static void AddSkip(MonoUpdatable updatable)
        {
            // TryGetValue leaves n at 0 when the key is absent, so the first AddSkip stores 1.
            // Example: two AddSkip calls then one RemoveSkip leave a count of 1, and the updatable
            // stays skipped.
            skipped.TryGetValue(updatable, out int n);
            skipped[updatable] = n + 1;
        }
        internal static void RemoveSkip(MonoUpdatable updatable)
        {
            // Removing an updatable that was never added does nothing; the key is deleted when its
            // count reaches 1 or less.
            if (!skipped.TryGetValue(updatable, out int n)) return;
            if (n <= 1) skipped.Remove(updatable);
            else skipped[updatable] = n - 1;
        }

        /// <summary>
        /// Reads the private ignoredBeamId of a PlayerCollision; WouldKill uses it to spare a
        /// player from a beam that player ignores.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerCollision, int> ignoredBeamIdRef
            = AccessTools.FieldRefAccess<PlayerCollision, int>("ignoredBeamId");

        internal static void RegisterPinned(IPhysicsCollider col)
        {
            // Null and duplicate colliders are rejected, so each collider is pinned at most once
            // per step.
            if (col != null && !pinned.Contains(col)) pinned.Add(col);
        }
        internal static void UnregisterPinned(IPhysicsCollider col) => pinned.Remove(col);

        /// <summary>Her fizik adimindan once: donmus cisimleri yerlerine sabitler.</summary>
        public static void PinBodies()
        {
            // Walks backwards so that RemoveAt on a dead collider does not shift the next, still
            // unvisited item.
            for (int i = pinned.Count - 1; i >= 0; i--)
            {
                var col = pinned[i];
                if (!PhysicsUtil.IsAlive(col)) { pinned.RemoveAt(i); continue; }
                PhysicsUtil.Pin(col);
            }

            // Enumerates the dictionary directly. If HoldAgainstForces registered or unregistered
            // an object during this loop, .NET would throw for changing a dictionary during
            // enumeration.
            foreach (FrozenObject obj in objectsById.Values)
                obj.HoldAgainstForces();

            IcePlatforms.HoldStopped();
        }

        /// <summary>Isin bir cisme carptiginda: turune gore dondurur.</summary>
        public static void OnRayHit(RaycastInformation hit, int shooterId)
        {
            // Runs before any GameLayers value is compared below.
            GameLayers.Init();

            FixTransform fixTransform = hit.pp.fixTrans;
            // A missing or destroyed transform ends the hit with no effect.
            if (fixTransform == null || fixTransform.IsDestroyed) return;
            GameObject go = fixTransform.gameObject;

            // From here on, the first handler that claims the object returns. A rocket engine that
            // gets extinguished, a spike, or a tesla is therefore never also frozen as a plain
            // object.
            if (RocketEngineFreeze.TryExtinguish(go, hit.nearPos)) return;

            SpikeAttack spike = go.GetComponent<SpikeAttack>();
            if (spike != null) { Icicles.FromSpike(spike); return; }

            if (IceTesla.TryFreeze(go)) return;

            FlammableSmoke smoke = go.GetComponent<FlammableSmoke>();
            if (smoke != null) { SnowClouds.Convert(smoke); return; }

            // Black holes are frozen as plain objects before the wall and player branches are
            // reached.
            if (go.GetComponent<BlackHole>() != null) { FreezeObject(go); return; }

            // Wall hits never reach the generic CanFreeze check at the end. Only
            // StickyRoundedRectangle platforms get any effect.
            if (hit.layer == GameLayers.Wall || go.layer == GameLayers.Wall)
            {
                StickyRoundedRectangle platform = go.GetComponent<StickyRoundedRectangle>();
                if (platform == null) return;
                // A platform with an owner (from IceStands.OwnerOf) freezes that owner instead of
                // icing the platform.
                GameObject owner = IceStands.OwnerOf(platform);
                if (owner != null) { FreezeObject(owner); return; }

                // The || short-circuits at the first refresh that succeeds.
                // IcePlatforms.OnPlatformHit runs only when none of these four claims the
                // platform.
                if (Icicles.TryAddLayer(platform)
                    || IceTesla.TryRefreshBridge(platform)
                    || IceSurfaces.TryRefresh(platform)
                    || FrozenBeams.TryRefresh(platform))
                    return;

                IcePlatforms.OnPlatformHit(platform);
                return;
            }
            // Hits on this layer stop here and freeze nothing.
            if (hit.layer == GameLayers.RigidBodyAffector) return;

            if (hit.layer == GameLayers.Player || go.layer == GameLayers.Player)
            {
                PlayerCollision collision = go.GetComponent<PlayerCollision>();
                // The PlayerCollision is looked for on the hit object first, then on its parents.
                if (collision == null) collision = go.GetComponentInParent<PlayerCollision>();
                BounceBall bounceBall = collision != null ? collision.GetComponent<BounceBall>() : go.GetComponentInParent<BounceBall>();
                // A BounceBall takes precedence and is frozen as Rock. The collision passed along
                // can be null when only the ball was found.
                if (bounceBall != null) { FreezePlayer(bounceBall.gameObject, collision, FrozenPlayer.Kind.Rock); return; }

                // With neither a PlayerCollision nor a BounceBall, control falls through to the
                // generic CanFreeze check at the end.
                if (collision != null)
                {
                    Beam beam = collision.GetComponent<Beam>();
                    if (beam != null && FrozenBeams.IsFiring(beam))
                    {
                        // FreezePlayer runs first so that FindEntry can hand FrozenBeams.Freeze an
                        // entry. If the player was already frozen, that entry is the existing one
                        // with an added layer.
                        FreezePlayer(collision.gameObject, collision, FrozenPlayer.Kind.BeamFrozen);
                        FrozenBeams.Freeze(beam, FindEntry(collision.gameObject));
                        return;
                    }
                    bool charging = beam != null && BeamOvercharge.IsCharging(beam);
                    // Chooses the kind: a charging beam gives BeamMelt; otherwise Brief when
                    // FreezeTarget set the flag; otherwise Normal.
                    FreezePlayer(collision.gameObject, collision, charging ? FrozenPlayer.Kind.BeamMelt : briefPlayerFreeze ? FrozenPlayer.Kind.Brief : FrozenPlayer.Kind.Normal);
                    return;
                }
            }

            if (FrozenObject.CanFreeze(go)) FreezeObject(go);
        }

        /// <summary>
        /// Set to true only while FreezeTarget's call to OnRayHit is running.
        /// </summary>
        private static bool briefPlayerFreeze;

        /// <summary>
        /// Isin olmadan dogrudan dondurma: isin carpmasiyla ayni yol.
        /// brief: oyuncu kisa sureli donar.
        /// </summary>
        public static void FreezeTarget(GameObject go, bool brief = true)
        {
            if (go == null) return;
            IPhysicsCollider col = go.GetComponent<IPhysicsCollider>();
            // A null object, a missing collider or a destroyed collider ends the call without
            // effect.
            if (col == null || col.IsDestroyed) return;
            briefPlayerFreeze = brief;
            // The finally block clears the flag even if OnRayHit throws, so later real ray hits
            // are not treated as brief.
            try
            {
                // Builds a hit located at the collider's position with both distances equal to
                // one, so the target goes through the same branching as a real ray hit.
                RaycastInformation hit = new RaycastInformation
                {
                    layer = go.layer,
                    pp = col.GetPhysicsParent(),
                    nearPos = col.position,
                    farPos = col.position,
                    nearDist = Fix.One,
                    farDist = Fix.One
                };
                OnRayHit(hit, -1);
            }
            finally { briefPlayerFreeze = false; }
        }

        /// <summary>
        /// Returns the live list itself, so changes made by a caller are seen by Tick.
        /// </summary>
        internal static List<FrozenEntry> Entries => entries;

        private static void FreezePlayer(GameObject go, PlayerCollision collision, FrozenPlayer.Kind kind)
        {
            // Zaten donuk ise: buz kalinlasir, yeni kayit yaratilmaz.
            FrozenEntry existing = FindEntry(go);
            if (existing != null) { existing.AddLayer(); return; }
            // The entry is added to the list before Begin runs, so FindEntry already finds it
            // during Begin.
            FrozenPlayer entry = new FrozenPlayer(go, collision, kind);
            entries.Add(entry);
            entry.Begin();
        }

        /// <summary>
        /// Same rule as FreezePlayer: an object that is already frozen gains a layer instead of
        /// getting a second entry.
        /// </summary>
        private static void FreezeObject(GameObject go)
        {
            FrozenEntry existing = FindEntry(go);
            if (existing != null) { existing.AddLayer(); return; }
            FrozenObject entry = new FrozenObject(go);
            entries.Add(entry);
            entry.Begin();
        }

        /// <summary>
        /// Linear search for an exact object match among entries that have not ended. Unlike
        /// FindEntryFor, it does not match children.
        /// </summary>
        private static FrozenEntry FindEntry(GameObject go)
        {
            foreach (FrozenEntry e in entries)
                if (!e.Ended && e.Go == go) return e;
            return null;
        }

        public static bool IsFrozen(GameObject go)
            => go != null && FindEntry(go) != null;

        /// <summary>
        /// Matches on the collision's player id. Entries whose collision is null or destroyed never
        /// match, which includes a Rock freeze stored without a collision.
        /// </summary>
        public static bool IsPlayerFrozen(int playerId)
        {
            foreach (FrozenEntry e in entries)
            {
                if (e.Ended) continue;
                if (e is FrozenPlayer fp && fp.Collision != null && !fp.Collision.IsDestroyed
                    && fp.Collision.GetPlayerId() == playerId) return true;
            }
            return false;
        }

        /// <summary>
        /// Also matches when go is a descendant of a frozen entry's object. The first match in list
        /// order is returned.
        /// </summary>
        public static FrozenEntry FindEntryFor(GameObject go)
        {
            if (go == null) return null;
            foreach (FrozenEntry e in entries)
            {
                if (e.Ended || e.Go == null) continue;
                if (e.Go == go || go.transform.IsChildOf(e.Go.transform)) return e;
            }
            return null;
        }

        /// <summary>
        /// Builds one readable line per live entry, with the remaining time in seconds to two
        /// decimals.
        /// </summary>
        internal static string Describe()
        {
            List<string> parts = new List<string>();
            foreach (FrozenEntry e in entries)
                if (!e.Ended) parts.Add($"{e.Go.name}({(e is FrozenPlayer fp ? "oyuncu/" + fp.Type : "cisim")}, kalan {(float)e.Remaining:0.00} sn)");
            return parts.Count == 0 ? "(donuk bir sey yok)" : string.Join(", ", parts);
        }

        /// <summary>
        /// Each debug helper below looks up the entry with FindEntry and returns a fixed value when
        /// nothing is frozen: zero, -1, 0, false, or a box centred at zero with half size one.
        /// </summary>
        internal static Fix DebugRemaining(GameObject go)
            => FindEntry(go)?.Remaining ?? Fix.Zero;
        internal static void DebugSetRemaining(GameObject go, Fix remaining)
        {
            FrozenEntry e = FindEntry(go);
            if (e != null) e.Remaining = remaining;
        }
        internal static int DebugCrackStage(GameObject go)
            => FindEntry(go)?.CrackStage ?? -1;
        /// <summary>
        /// Calls FindEntry twice: once to test for an entry and once to read its scale.
        /// </summary>
        internal static float DebugIceScale(GameObject go)
            => FindEntry(go) != null ? (float)FindEntry(go).IceScale : 0f;
        internal static int DebugIceLayers(GameObject go)
            => FindEntry(go)?.IceLayers ?? 0;
        internal static void DebugIceBox(GameObject go, out Vec2 center, out Fix half)
        {
            center = Vec2.zero; half = Fix.One;
            FrozenEntry e = FindEntry(go);
            if (e != null) RayBounce.CubeBox(e, out center, out half);
        }
        internal static int DebugMashCount(GameObject go)
            => FindEntry(go) is FrozenPlayer fp ? fp.MashCount : -1;
        internal static bool DebugHasIceCube(GameObject go)
            => FindEntry(go)?.HasIceBlock ?? false;
        /// <summary>
        /// Zeroes the timer, so the entry times out on the next Tick in which time is not stopped.
        /// </summary>
        internal static void DebugExpire(GameObject go)
        {
            FrozenEntry e = FindEntry(go);
            if (e != null) e.Remaining = Fix.Zero;
        }

        /// <summary>
        /// Donmus oyuncuya bir sey carptiginda: oldurecekse buz kirilir,
        /// yoksa donuk oyuncu itilir.
        /// </summary>
        public static bool TryHandleFrozenPlayerCollision(PlayerCollision collision, CollisionInformation info)
        {
            // Finds the victim by collision identity. A false return lets the game's own OnCollide
            // run for players who are not frozen.
            FrozenPlayer frozenVictim = null;
            foreach (FrozenEntry e in entries)
            {
                if (e.Ended) continue;
                if (e is FrozenPlayer fp && fp.Collision == collision) { frozenVictim = fp; break; }
            }
            if (frozenVictim == null) return false;

            // A hit that would kill breaks the ice; any other hit only pushes the frozen player.
            if (WouldKill(collision, info)) frozenVictim.Break();
            else frozenVictim.TryPush(info);
            return true;
        }

        /// <summary>
        /// A single buffer of 16 slots shared by every call to AnyDamagingNear.
        /// </summary>
        private static readonly PhysicsParent[] damageBuffer = new PhysicsParent[16];
        // Ilk kullanimda doldurulur.
        private static int damageMask = -1;

        /// <summary>Merkez cevresinde (r) mermi/patlama/diken/orb var mi?</summary>
        public static bool AnyDamagingNear(Vec2 center, Fix radius, int ignoreInstanceId)
        {
            // -1 marks the mask as not built yet, so GetMask runs only on the first call.
            if (damageMask == -1)
                damageMask = LayerMask.GetMask("Projectile", "Explosion", "LethalTerrain", "Player", "orb");
            PhysicsParent[] buf = damageBuffer;
            int c = DetPhysics.Get().CircleCastAll(center, radius, damageMask, ref buf);
            for (int i = 0; i < c; i++)
            {
                FixTransform ft = buf[i].fixTrans;
                // The caller's own instance id is skipped, so an object does not count itself as a
                // danger.
                if (buf[i].instanceId == ignoreInstanceId) continue;
                if (ft == null || ft.IsDestroyed) continue;
                if (IsDamaging(ft.gameObject)) return true;
            }
            return false;
        }

        /// <summary>Bu cisim, dokunan seyi yaralayan tehlikelilerden mi? (mermi/explosion/hitbox/orb/diken/oldurucu Player)</summary>
        public static bool IsDamaging(GameObject go)
        {
            if (go == null) return false;
            // Frozen objects and inert tesla or icicle pieces count as harmless.
            if (IsFrozen(go)) return false;
            if (IceTesla.IsInert(go.GetInstanceID()) || Icicles.IsInert(go.GetInstanceID()))
                return false;
            int layer = go.layer;
            // On these layers, only objects that carry an Explosion or a Hitbox count.
            if (layer == GameLayers.Explosion || layer == GameLayers.LethalTerrain)
                return go.GetComponent<Explosion>() != null || go.GetComponent<Hitbox>() != null;
            if (layer == GameLayers.Projectile)
                return go.GetComponent<RopeHook>() == null; // ip kancasi hasar vermez
            if (layer == GameLayers.Orb)
            {
                Orb orb = go.GetComponent<Orb>();
                return orb != null && orb.killsOnContact();
            }
            // A player-layer object counts only if its ability kills on contact and it does not
            // belong to any frozen entry, including as a child of one.
            if (layer == GameLayers.Player)
            {
                Ability ability = go.GetComponent<Ability>();
                if (ability == null) ability = go.GetComponentInParent<Ability>();
                if (ability == null) return false;
                return ability.KillPlayersOnContact && FindEntryFor(go) == null;
            }
            return false;
        }

        /// <summary>Bu carpisma donmus oyuncuyu oldurur muydu?</summary>
        private static bool WouldKill(PlayerCollision victim, CollisionInformation info)
        {
            // Works out the owner's player id and whether that owner may hurt themselves. The
            // final line turns these two into the verdict.
            FixTransform fix = info.colliderPP.fixTrans;
            if (fix == null || fix.IsDestroyed) return false;
            GameObject go = fix.gameObject;
            if (IsFrozen(go)) return false;
            int layer = go.layer;
            int victimId = victim.GetPlayerId();

            int ownerId;
            bool ownerCanHurt;
            if (layer == GameLayers.Explosion || layer == GameLayers.LethalTerrain)
            {
                Explosion explosion = go.GetComponent<Explosion>();
                if (explosion != null)
                {
                    ownerId = explosion.PlayerOwnerId;
                    ownerCanHurt = explosion.canHurtOwner;
                    // Oyuncunun yok saydigi isin ona hasar vermez.
                    BeamObject beamObj = go.GetComponent<BeamObject>();
                    if (beamObj != null)
                    {
                        int ignored = ignoredBeamIdRef(victim);
                        // A negative ignored id means no beam is ignored. The beam id is compared
                        // by absolute value.
                        if (ignored >= 0 && Mathf.Abs(beamObj.beamId) == ignored) return false;
                    }
                }
                else
                {
                    Hitbox hitbox = go.GetComponent<Hitbox>();
                    if (hitbox == null) return false;
                    ownerId = hitbox.GetPlayerId();
                    // A hitbox can hurt its own owner.
                    ownerCanHurt = true;
                }
            }
            else if (layer == GameLayers.Projectile || layer == GameLayers.Orb)
            {
                // An orb must kill on contact. After that, orbs and projectiles share the same
                // owner lookup.
                if (layer == GameLayers.Orb)
                {
                    Orb orb = go.GetComponent<Orb>();
                    if (orb == null || !orb.killsOnContact()) return false;
                }
                Projectile projectile = go.GetComponent<Projectile>();
                if (projectile != null)
                {
                    ownerId = projectile.GetPlayerId();
                    ownerCanHurt = projectile.canHurtOwner;
                }
                else
                {
                    IPlayerIdHolder holder = go.GetComponent<IPlayerIdHolder>();
                    if (holder == null) return false;
                    ownerId = holder.GetPlayerId();
                    // An owner found only through IPlayerIdHolder cannot hurt themselves.
                    ownerCanHurt = false;
                }
            }
            else if (layer == GameLayers.Player)
            {
                Ability ability = go.GetComponent<Ability>();
                if (ability == null) ability = go.GetComponentInParent<Ability>();
                // A player-layer collider kills only if its ability kills on contact, and its
                // owner is found through IPlayerIdHolder on it or a parent.
                if (ability == null || !ability.KillPlayersOnContact) return false;
                IPlayerIdHolder holder = go.GetComponentInParent<IPlayerIdHolder>();
                if (holder == null) return false;
                ownerId = holder.GetPlayerId();
                ownerCanHurt = true;
            }
            else
            {
                return false;
            }

            // Example: owner 3 and victim 2 gives true. Owner 2 and victim 2 with canHurtOwner
            // false gives false.
            return ownerId != victimId || ownerCanHurt;
        }

        /// <summary>
        /// One timer covers every valid collision passed in. Null or destroyed ones are skipped,
        /// and the timer is kept only if at least one collision remains.
        /// </summary>
        public static void GiveGrace(IEnumerable<PlayerCollision> collisions, Fix time)
        {
            GraceTimer grace = new GraceTimer { Remaining = time };
            foreach (PlayerCollision col in collisions)
            {
                if (col == null || col.IsDestroyed) continue;
                // The same flag value is passed when Tick lifts the invulnerability.
                col.SetInvulnerable(true, 2097152u);
                grace.Collisions.Add(col);
            }
            if (grace.Collisions.Count > 0) graces.Add(grace);
        }

        public static void Tick(Fix dt)
        {
            // Read once, so every part of this tick agrees on whether time is stopped.
            bool frozenTime = GameTime.IsTimeStopped();
            Heat.EndTick();

            // The loop re-reads Count on each pass, so entries added while it runs are processed
            // in the same tick.
            for (int i = 0; i < entries.Count; i++)
            {
                FrozenEntry entry = entries[i];
                if (entry.Ended) continue;

                // Entries that are no longer valid end through EndSilently and skip both heat and
                // the countdown.
                if (!entry.IsValid())
                {
                    entry.EndSilently();
                    continue;
                }

                // entry.Tick runs even while time is stopped; heat and countdown do not. Example:
                // Remaining 0.5 with dt 0.2 gives 0.3, then 0.1, then -0.1, which calls OnTimeout
                // on the third tick.
                entry.Tick(dt, frozenTime);
                // Checks Ended again because entry.Tick may have ended the entry.
                if (!frozenTime && !entry.Ended)
                {
                    entry.ApplyHeat(dt);
                    entry.Remaining -= dt;
                    if (entry.Remaining <= Fix.Zero) entry.OnTimeout();
                }
            }

            // Walks backwards so RemoveAt is safe. Each ended entry gets AfterEnded once, just
            // before removal, whatever ended it.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i].Ended)
                {
                    entries[i].AfterEnded();
                    entries.RemoveAt(i);
                }
            }

            for (int i = graces.Count - 1; i >= 0; i--)
            {
                GraceTimer grace = graces[i];
                // The timer does not count down while time is stopped.
                if (!frozenTime) grace.Remaining -= dt;
                if (grace.Remaining > Fix.Zero) continue;
                // Invulnerability is lifted only if no other timer still in the list holds the
                // same collision. A player covered by two timers stays invulnerable when the first
                // of them expires.
                foreach (PlayerCollision col in grace.Collisions)
                    if (col != null && !col.IsDestroyed && !graces.Exists(g => g != grace && g.Collisions.Contains(col)))
                        col.SetInvulnerable(false, 2097152u);
                graces.RemoveAt(i);
            }

            // The sub-systems tick after the entries; some of them also receive the time-stopped
            // flag.
            BeamOvercharge.Tick(dt);
            MissileFreeze.Tick();
            IcePlatforms.Tick(dt, frozenTime);
            IceSurfaces.Tick(dt, frozenTime);
            SnowClouds.Tick(dt, frozenTime);
            IceTesla.Tick(dt, frozenTime);
            Icicles.Tick(dt, frozenTime);
            IcePortal.Tick(dt);
            FrozenBeams.Tick();
        }

        /// <summary>
        /// Runs IceStands.ResetAll first, then ends each entry silently and runs its AfterEnded. An
        /// exception from one entry is logged and does not stop the rest of the cleanup.
        /// </summary>
        public static void ResetAll()
        {
            IceStands.ResetAll();
            foreach (FrozenEntry entry in entries)
            {
                try
                {
                    if (!entry.Ended) entry.EndSilently(); // animasyonsuz
                    entry.AfterEnded();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Bolum gecisinde temizlik hatasi (onemsiz): " + ex.Message);
                }
            }
            // All shared state is cleared only after every entry has been ended.
            entries.Clear();
            graces.Clear();
            skipped.Clear();
            pinned.Clear();
            objectsById.Clear();
            BeamOvercharge.ResetAll();
            MissileFreeze.ResetAll();
            IcePlatforms.ResetAll();
            IceSurfaces.ResetAll();
            SnowClouds.ResetAll();
            RopeAnchors.ResetAll();
            Patch_Drill_IceSlow.ResetAll();
            Patch_Drill_IceDigVisual.ResetAll();
            IceRocks.ResetAll();
            IceTesla.ResetAll();
            FrozenBeams.ResetAll();
            Icicles.ResetAll();
            IceBoulders.ResetAll();
            IcePortal.ResetAll();
            IceCoffin.ResetAll();
            Heat.ResetAll();
        }

        /// <summary>
        /// A countdown shared by the group of players given grace in one GiveGrace call.
        /// </summary>
        private class GraceTimer
        {
            public Fix Remaining;
            public readonly List<PlayerCollision> Collisions = new List<PlayerCollision>();
        }
    }

    // --- Patch'ler ---

    // Dondurulmus cismin updater'ini devre disi birakir.
    [HarmonyPatch(typeof(MonoUpdatable), "IsEnabled")]
    internal static class Patch_MonoUpdatable_IsEnabled
    {
        /// <summary>
        /// Returning false skips the original method and makes IsEnabled report false for
        /// updatables that have a skip count.
        /// </summary>
        private static bool Prefix(MonoUpdatable __instance, ref bool __result)
        {
            if (!FreezeManager.HasSkips || !FreezeManager.ShouldSkip(__instance)) return true;
            __result = false;
            return false;
        }
    }

    // PlayerBody ve Arrow IsEnabled'i kendileri ezer: onlar ayrica yamanir.

    [HarmonyPatch(typeof(PlayerBody), "IsEnabled")]
    internal static class Patch_PlayerBody_IsEnabled
    {
        /// <summary>
        /// Same skip check as the MonoUpdatable patch, applied to PlayerBody's own IsEnabled.
        /// </summary>
        private static bool Prefix(PlayerBody __instance, ref bool __result)
        {
            if (!FreezeManager.HasSkips || !FreezeManager.ShouldSkip(__instance)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Same skip check, applied to Arrow's own IsEnabled.
    /// </summary>
    [HarmonyPatch(typeof(Arrow), "IsEnabled")]
    internal static class Patch_Arrow_IsEnabled
    {
        private static bool Prefix(Arrow __instance, ref bool __result)
        {
            if (!FreezeManager.HasSkips || !FreezeManager.ShouldSkip(__instance)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Decides which contact pairs reach the game's collision callbacks. A false return drops the
    /// pair before the game's own handling.
    /// </summary>
    [HarmonyPatch(typeof(DetPhysics), "PrepareCollisionCallBacks")]
    internal static class Patch_DetPhysics_PrepareCollisionCallBacks
    {
        /// <summary>
        /// The game's private list of pending collision callbacks. Hook callbacks are added to it
        /// directly below.
        /// </summary>
        private static readonly AccessTools.FieldRef<DetPhysics, List<CollisionInformation>> callbacksRef
            = AccessTools.FieldRefAccess<DetPhysics, List<CollisionInformation>>("ToMakeCallBacks");

        private static bool Prefix(DetPhysics __instance, CollisionManifold manifold, IShape shapeA, IShape shapeB, PhysicsParent p1, PhysicsParent p2, Vec2 velA, Vec2 velB)
        {
            // Etkisiz buz parcalari carpisma uretmez; hayalet kayalar dikenlere
            // degmez; donmus cisimlere degmeler iptal edilir, yalnizca ip
            // kancalari tutunur.
            if (IceTesla.HasInert && (IceTesla.IsInert(p1.instanceId) || IceTesla.IsInert(p2.instanceId)))
                return false;
            if (Icicles.HasInert && (Icicles.IsInert(p1.instanceId) || Icicles.IsInert(p2.instanceId)))
                return false;
            if (IceBoulders.HasGhosts && (IceBoulders.IsGhost(p1.instanceId) || IceBoulders.IsGhost(p2.instanceId)))
            {
                // Picks the side that is not a ghost. If both are ghosts, p1 is one, so p2 is
                // checked.
                PhysicsParent other = IceBoulders.IsGhost(p1.instanceId) ? p2 : p1;
                bool hitsBarrel = other.fixTrans != null && !other.fixTrans.IsDestroyed
                    && other.fixTrans.GetComponent<SpikeAttack>() != null;
                if (hitsBarrel) return false;
            }
            // Nothing is frozen, so the pair goes through unchanged.
            if (!FreezeManager.HasFrozenObjects) return true;

            FrozenObject frozenOne = FreezeManager.FindObjectById(p1.instanceId);
            FrozenObject frozenTwo = FreezeManager.FindObjectById(p2.instanceId);
            if (frozenOne == null && frozenTwo == null) return true;

            // Every frozen side is told about the contact before deciding whether any callback is
            // kept.
            frozenOne?.OnContact(p2);
            frozenTwo?.OnContact(p1);

            // Only when exactly one side is frozen and hookable, and the other is a rope hook,
            // does the hook get a callback, with the frozen object as its collider. Two frozen
            // objects produce none.
            if (frozenOne != null && frozenTwo == null && frozenOne.Hookable && RopeAnchors.IsHook(p2))
                callbacksRef(__instance).Add(Info(manifold, shapeA, velA, p1, p2));
            else if (frozenTwo != null && frozenOne == null && frozenTwo.Hookable && RopeAnchors.IsHook(p1))
                callbacksRef(__instance).Add(Info(manifold, shapeB, velB, p2, p1));

            // Contacts that involve a frozen object never reach the game's own callback
            // preparation.
            return false;
        }

        /// <summary>
        /// Builds the record as the receiver sees it: the other body's shape, velocity and parent,
        /// plus the manifold's contact, normal and penetration.
        /// </summary>
        private static CollisionInformation Info(CollisionManifold manifold, IShape otherShape, Vec2 otherVelocity, PhysicsParent other, PhysicsParent receiver)
            => new CollisionInformation
            {
                collider = otherShape,
                colliderImpactVelocity = otherVelocity,
                contactPoint = manifold.contactPoint,
                layer = otherShape.Layer(),
                normal = manifold.normal,
                penetration = manifold.penetration,
                colliderPP = other,
                pp = receiver
            };
    }

    // Her fizik adimindan once donmus cisimler yerlerine sabitlenir.
    [HarmonyPatch(typeof(DetPhysics), "Simulate")]
    internal static class Patch_DetPhysics_Simulate
    {
        /// <summary>
        /// Pins frozen bodies before each physics step.
        /// </summary>
        private static void Prefix() => FreezeManager.PinBodies();
    }

    // Sabitlenmis cisimlerin cok kucuk inverseMass'i kara deligi asiri buyutmesin
    // diye 1'e cekilir; isin sekmesi (RayBounce.Boost) buyumeyi ek olarak arttirir.
    [HarmonyPatch(typeof(BlackHole), "Grow")]
    internal static class Patch_BlackHole_Grow
    {
        /// <summary>
        /// Example: inverseMass 0.0001, if that is inside the pinned limit, becomes 1. With boost
        /// 1.5 and inverseMass 1, extra grows by 0.5 × (1 + baseGrowth).
        /// </summary>
        private static void Prefix(BlackHole __instance, ref Fix inverseMass, ref Fix extra)
        {
            Fix pinnedLimit = PhysicsUtil.PinnedInverseMassLimit;
            // Zero is left alone, so the division below is never reached with zero.
            if (inverseMass != Fix.Zero && inverseMass < pinnedLimit && inverseMass > -pinnedLimit)
                inverseMass = Fix.One;

            Fix boost = RayBounce.Boost;
            if (boost != Fix.One && inverseMass != Fix.Zero)
                extra += (boost - Fix.One) * (Fix.One / inverseMass + __instance.baseGrowth);
        }
    }

    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class Patch_Updater_TickSimulation
    {
        /// <summary>
        /// Advances freezes and timers after each simulation tick, using that tick's delta.
        /// </summary>
        private static void Postfix(Fix deltaTime) => FreezeManager.Tick(deltaTime);
    }

    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class Patch_Updater_PreLevelLoad
    {
        /// <summary>
        /// Clears every freeze before a new level loads.
        /// </summary>
        private static void Postfix() => FreezeManager.ResetAll();
    }

    // Updater'i durdurulmus slime carpisma islemez.
    [HarmonyPatch(typeof(SlimeController), "OnCollide")]
    internal static class Patch_SlimeController_OnCollide
    {
        /// <summary>
        /// Skips the slime's collision handling while it has a skip count.
        /// </summary>
        private static bool Prefix(SlimeController __instance)
            => !FreezeManager.HasSkips || !FreezeManager.ShouldSkip(__instance);
    }

    // Donmus oyuncuya carpan sey buzu kirar ya da oyuncuyu iter; oyunun kendi islemesi atlanir.
    [HarmonyPatch(typeof(PlayerCollision), "OnCollide")]
    internal static class Patch_PlayerCollision_OnCollide
    {
        /// <summary>
        /// A handled frozen-player collision returns true, which becomes false here and skips the
        /// game's own OnCollide.
        /// </summary>
        private static bool Prefix(PlayerCollision __instance, CollisionInformation collision)
            => !FreezeManager.TryHandleFrozenPlayerCollision(__instance, collision);
    }
}
