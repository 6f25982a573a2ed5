using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    internal static class Icicles
    {
        public static int Count => icicles.Count;
        public static bool HasInert => inertIds.Count > 0;
        // Where the last falling icicle ended, for tests.
        internal static Vec2 DebugLastImpact;
        // Whether this body belongs to one of our icicles.
        public static bool IsInert(int instanceId) => inertIds.Contains(instanceId);
        public static bool IsIcicle(SpikeAttack spike) => FindSpike(spike) != null;

        // Stand of the newest icicle only.
        internal static StickyRoundedRectangle NewestStand => icicles.Count > 0 ? icicles[icicles.Count - 1].Stand : null;

        public static void FromSpike(SpikeAttack spike)
        {
            var existing = FindSpike(spike);
            // The same spike again thickens the existing icicle instead of adding a second entry.
            if (existing != null) { AddLayer(existing); return; }
            var fixTrans = spike.GetComponent<FixTransform>();
            var hitbox = spike.GetHitbox();
            // Without a transform or hitbox the spike is left as it is and no icicle is made.
            if (fixTrans == null || hitbox == null) return;

            var e = hitbox.CalcExtents();
            var ice = new Icicle
            {
                Spike = spike,
                SpikeId = hitbox.GetPhysicsParent().instanceId,
                Center = fixTrans.position + Vec2.ComplexMul(fixTrans.right, fixTrans.offset),
                Rotation = fixTrans.rotation,
                Half = new Vec2(Fix.Max(e.x, (Fix)0.15f), Fix.Max(e.y, (Fix)0.3f)),
                OwnerId = Constants.ENVIRONMENTAL_PLAYER_ID,
            };
            // Makes the first computed icicle velocity zero rather than a jump from the origin.
            ice.PrevCenter = ice.Center;
            var holder = spike.GetComponent<IPlayerIdHolder>();
            if (holder != null) ice.OwnerId = holder.GetPlayerId();

            icicles.Add(ice);
            // Casts report the physics id, other lookups use the GameObject id; both are
            // registered so IsInert matches either.
            inertIds.Add(ice.SpikeId);
            inertIds.Add(spike.gameObject.GetInstanceID());
            FreezeManager.AddSkip(spike);
            MakeLight(ice);

            var spikeRenderer = spike.GetComponent<SpriteRenderer>();
            IcicleLook.Apply(spikeRenderer);
            ice.Visual = IcicleVisual.Create(ice.Center, ice.Rotation, ice.Half, spikeRenderer);
            // A spike can land while inactive; its stand is then made once it is active again.
            if (spike.gameObject.activeInHierarchy) MakeStand(ice);
            IceSounds.Play(IceSounds.Kind.Freeze, 1f);
        }

        // Scales the spike's mass and inertia by the icicle factor.
        private static void MakeLight(Icicle ice)
        {
            var det = DetPhysics.Get();
            var bodyIndex = BoxIndex(ice.SpikeId);
            if (bodyIndex < 0) return;
            ref var body = ref det.boxes.physicsBodies[bodyIndex];
            // A zero or negative inverse mass means an immovable body, and dividing by it would
            // fail, so such a spike keeps its mass.
            if (body.inverseMass <= Fix.Zero || body.inverseMomentOfInertia <= Fix.Zero) return;
            // These must be read before the division below changes them; the composite update
            // needs the unscaled values.
            var mass = Fix.One / body.inverseMass;
            var inertia = Fix.One / body.inverseMomentOfInertia;

            var factor = FreezeTuning.IcicleMassFactor;
            body.inverseMass /= factor;
            body.inverseMomentOfInertia /= factor;

            // Rare, but the spike may already belong to a composite; keep the combined
            // body's view of this mass in step with the body it now is.
            var composite = body.compositeParent;
            if (composite is null || composite.IsDestroyed) return;
            if (composite.combinedBody.inverseMass <= Fix.Zero) return;
            // Spike mass is captured before the scaling above, so the combined mass swaps its old
            // share for the new one. Example: combined inverse mass 0.25 (mass 4), spike mass 1,
            // factor 0.5 gives 4 - 1 + 0.5 = 3.5.
            var combinedMass = Fix.One / composite.combinedBody.inverseMass - mass + mass * factor;
            if (combinedMass > Fix.Zero) composite.combinedBody.inverseMass = Fix.One / combinedMass;
            if (composite.combinedBody.inverseMomentOfInertia > Fix.Zero)
            {
                var combinedInertia = Fix.One / composite.combinedBody.inverseMomentOfInertia - inertia + inertia * factor;
                if (combinedInertia > Fix.Zero) composite.combinedBody.inverseMomentOfInertia = Fix.One / combinedInertia;
            }
        }

        private static int BoxIndex(int id)
        {
            // An unknown id is reported as -1 instead of throwing.
            try { return DetPhysics.Get().boxes.ColliderIndex(id); }
            catch (System.Collections.Generic.KeyNotFoundException) { return -1; }
        }

        internal static Fix DebugInverseMass(SpikeAttack spike)
        {
            var hitbox = spike != null ? spike.GetHitbox() : null;
            var index = hitbox != null ? BoxIndex(hitbox.GetPhysicsParent().instanceId) : -1;
            // Zero when the spike has no hitbox or its body is not registered.
            return index < 0 ? Fix.Zero : DetPhysics.Get().boxes.physicsBodies[index].inverseMass;
        }

        private static void MakeStand(Icicle ice)
        {
            // The collider is a rounded rectangle and its radius has to stay below the half of
            // the short side, or the whole top of it stops being a platform surface and things
            // slide off as if on a ball.
            var radius = Fix.Min(ice.Half.x, ice.Half.y) * (Fix)0.35f;
            var ground = IceBoulders.Create(ice.Center, ice.Half.x, ice.Half.y, radius, true, PlatformType.Plain, true);
            if (ground == null) return;
            ground.hitbox.rotation = ice.Rotation;
            ice.Stand = ground.GetComponent<StickyRoundedRectangle>();
        }

        private static void RemoveStand(Icicle ice)
        {
            if (ice.Stand is object) IceBoulders.Destroy(ice.Stand, true);
            ice.Stand = null;
        }

        public static bool IsStand(StickyRoundedRectangle platform) => Find(platform) != null;
        /// <summary>
        /// Zero for a platform that is not an icicle stand.
        /// </summary>
        public static int LayersOf(StickyRoundedRectangle platform) => Find(platform)?.Layers ?? 0;

        // Looks the icicle up through its spike rather than its stand.
        public static int LayersOf(GameObject go)
        {
            var spike = go != null ? go.GetComponent<SpikeAttack>() : null;
            return spike == null ? 0 : FindSpike(spike)?.Layers ?? 0;
        }

        public static bool TryAddLayer(StickyRoundedRectangle platform)
        {
            var ice = Find(platform);
            if (ice == null) return false;
            AddLayer(ice);
            return true;
        }

        private static void AddLayer(Icicle ice)
        {
            // Layers grow by one per freeze, up to RayBounce.MaxLayers.
            ice.Layers = Mathf.Min(ice.Layers + 1, RayBounce.MaxLayers);
            ice.Visual?.AddLayer(ice.Layers);
            IceSounds.Play(IceSounds.Kind.Freeze, 0.8f);
        }

        public static SpikeAttack SpikeOf(StickyRoundedRectangle stand)
        {
            return Find(stand)?.Spike;
        }

        private static Icicle Find(StickyRoundedRectangle platform)
        {
            if (platform is null) return null;
            foreach (var ice in icicles) if (ReferenceEquals(ice.Stand, platform)) return ice;
            return null;
        }

        private static Icicle FindSpike(SpikeAttack spike)
        {
            if (spike is null) return null;
            foreach (var ice in icicles) if (ReferenceEquals(ice.Spike, spike)) return ice;
            return null;
        }

        // Points from the icicle's middle towards its tip.
        private static Vec2 Dir(Fix rotation) => Vec2.MulByNegI(new Vec2(rotation));
        private static Vec2 Tip(Icicle ice) => ice.Center + Dir(ice.Rotation) * ice.Half.y;

        public static void Tick(Fix dt, bool timeStopped)
        {
            KillLanded();
            if (icicles.Count == 0) return;
            // Layer masks are looked up once, on the first tick that has icicles; -1 marks them as
            // not yet set.
            if (playerMask == -1)
            {
                playerMask = LayerMask.GetMask("Player");
                // A piece of terrain ends a fall.
                solidMask = LayerMask.GetMask("wall", "LethalTerrain", "NonLethalTerrain");
            }

            // Iterates backwards so RemoveAt does not skip the next icicle.
            for (var i = icicles.Count - 1; i >= 0; i--)
            {
                var ice = icicles[i];
                // Stopping time freezes the fall along with everything else.
                if (timeStopped) continue;
                // Detach sets Falling, so an icicle freed here runs its first falling step in the
                // same tick. It is dropped only when TickAttached returns false.
                if (!ice.Falling && !TickAttached(ice, dt)) { icicles.RemoveAt(i); continue; }
                if (ice.Falling && TickFalling(ice, dt)) { icicles.RemoveAt(i); continue; }
                ice.Visual?.Set(ice.Center, ice.Rotation, ice.Falling);
            }
        }

        // Actually moving into the tip. A player close to a frozen icicle is the normal
        // case, so closeness cannot mean contact.
        private static bool MovingInto(Vec2 velocity, Vec2 tipDir) =>
            Vec2.Dot(velocity, -tipDir) > (Fix)2f;

        private static Vec2 VelocityOf(GameObject go)
        {
            var body = go.GetComponent<PlayerBody>();
            if (body != null) return body.selfImposedVelocity + body.externalVelocity;
            var bb = go.GetComponent<BoplBody>();
            return bb != null ? bb.velocity : Vec2.zero;
        }

        // Players who landed on a tip are killed on the next tick, outside the collision step.
        private static void KillLanded()
        {
            if (landedOnTip.Count == 0) return;
            // Entries already destroyed are skipped; the list is always emptied.
            foreach (var go in landedOnTip) if (go != null) Kill(go, Constants.ENVIRONMENTAL_PLAYER_ID);
            landedOnTip.Clear();
        }

        private static bool TickAttached(Icicle ice, Fix dt)
        {
            var spike = ice.Spike;
            // Spike is cleared first, so Detach skips the spike cleanup and the fall has no
            // ignored platform.
            if (spike == null || spike.IsDestroyed) { ice.Spike = null; Detach(ice, dt); return true; }
            // Inactive is not the same as absent.
            if (!spike.gameObject.activeSelf) { RemoveStand(ice); ice.Visual?.SetHidden(true); return true; }
            // The spike itself is active but a parent is not; that counts as gone, and the icicle
            // falls.
            if (!spike.gameObject.activeInHierarchy) { Detach(ice, dt); return true; }
            ice.Visual?.SetHidden(false);

            var fixTrans = spike.GetComponent<FixTransform>();
            ice.PrevCenter = ice.Center;
            ice.Center = fixTrans.position + Vec2.ComplexMul(fixTrans.right, fixTrans.offset);
            ice.Rotation = fixTrans.rotation;

            // Not every spike that reaches here got a stand.
            if (ice.Stand is null) MakeStand(ice);
            else if (ice.Stand == null || ice.Stand.IsDestroyed || !ice.Stand.gameObject.activeInHierarchy)
            {
                // A stand that was destroyed or deactivated is replaced.
                ice.Stand = null;
                MakeStand(ice);
            }
            IceStands.Place(ice.Stand, ice.Center, ice.Rotation);

            // The heat overrules the freeze.
            if (Heat.Any && (Heat.At(ice.Center) > Fix.Zero
                || Heat.At(Tip(ice)) > Fix.Zero || Heat.IsBlasted(ice.Center)))
            {
                Detach(ice, dt);
                return true;
            }
            TipKill(ice, dt);
            return true;
        }

        private static Vec2 IcicleVelocity(Icicle ice, Fix dt)
        {
            // A zero step gives zero velocity instead of dividing by zero.
            return dt > Fix.Zero ? (ice.Center - ice.PrevCenter) / dt : Vec2.zero;
        }

        // Kills players moving into the tip. A grounded player is spared unless the icicle
        // itself is moving fast.
        private static void TipKill(Icicle ice, Fix dt)
        {
            var tipDir = Dir(ice.Rotation);
            var iceVel = IcicleVelocity(ice, dt);
            // 36 is the square of 6, so "moving" means faster than 6 units per second.
            bool moving = Vec2.SqrMagnitude(iceVel) > (Fix)36f;
            // The hit circle has radius at least 0.35 and sits half a radius behind the tip.
            // Example: Half.x 0.15 gives 0.12, raised to 0.35, centred 0.175 behind the tip.
            var radius = Fix.Max((Fix)0.35f, ice.Half.x * (Fix)0.8f);
            var center = Tip(ice) - tipDir * radius * (Fix)0.5f;
            var hits = buffer;
            var count = DetPhysics.Get().CircleCastAll(center, radius, playerMask, ref hits);
            for (int i = 0; i < count; i++)
            {
                var fixTrans = hits[i].fixTrans;
                if (fixTrans == null || fixTrans.IsDestroyed) continue;
                var go = fixTrans.gameObject;
                if (FreezeManager.IsFrozen(go)) continue;
                var p = go.GetComponent<PlayerPhysics>();
                if (!moving && p != null && p.IsGrounded()) continue;
                // Moving into it, not close to it.
                if (MovingInto(VelocityOf(go) - iceVel, tipDir)) Kill(go, ice.OwnerId);
            }
        }

        // Called by the landing patch with the velocity from before the landing.
        public static void OnLanded(PlayerPhysics physics, StickyRoundedRectangle stand, Vec2 velocity)
        {
            var ice = Find(stand);
            var body = physics != null ? physics.GetComponent<PlayerBody>() : null;
            if (ice == null || body == null || FreezeManager.IsFrozen(physics.gameObject)) return;
            var tipDir = Dir(ice.Rotation);
            if (!MovingInto(velocity, tipDir)) return;
            var radius = Fix.Max((Fix)0.35f, ice.Half.x * (Fix)0.8f);
            var center = Tip(ice) - tipDir * radius * (Fix)0.5f;
            // Counts as a landing on the tip when the player's circle overlaps the tip circle.
            if (Vec2.Distance(body.position, center) < radius + physics.radius)
                landedOnTip.Add(physics.gameObject);
        }

        // Phrased as one frame of TipKill's contact test, so it reports exactly when the
        // real thing does, only without needing a physics sweep to be in flight.
        internal static bool DebugTipKills(StickyRoundedRectangle stand, Vec2 point, bool grounded)
        {
            var ice = Find(stand);
            if (ice == null || grounded) return false;
            // A speed of 10 straight into the tip always passes the 2-unit threshold, so only
            // grounded and distance decide. The fixed 0.5 takes the place of the player's radius.
            if (!MovingInto(-Dir(ice.Rotation) * (Fix)10f, Dir(ice.Rotation))) return false;
            var tipDir = Dir(ice.Rotation);
            var radius = Fix.Max((Fix)0.35f, ice.Half.x * (Fix)0.8f);
            var center = Tip(ice) - tipDir * radius * (Fix)0.5f;
            return Vec2.Distance(point, center) < radius + (Fix)0.5f;
        }
        internal static Vec2 DebugTip(StickyRoundedRectangle stand)
        {
            var ice = Find(stand);
            return ice == null ? Vec2.zero : Tip(ice);
        }

        // Removes an icicle along with everything it made, for tests.
        internal static void DebugForget(SpikeAttack spike)
        {
            var ice = FindSpike(spike);
            if (ice == null) return;
            inertIds.Remove(ice.SpikeId);
            inertIds.Remove(spike.gameObject.GetInstanceID());
            FreezeManager.RemoveSkip(spike);
            RemoveStand(ice);
            if (ice.Visual != null) Object.Destroy(ice.Visual.gameObject);
            icicles.Remove(ice);
        }
        internal static StickyRoundedRectangle DebugStandOf(SpikeAttack spike) => FindSpike(spike)?.Stand;

        private static void Kill(GameObject go, int ownerId)
        {
            var pc = go.GetComponent<PlayerCollision>() ?? go.GetComponentInParent<PlayerCollision>();
            if (pc != null && !pc.IsDestroyed) pc.killPlayer(ownerId, true, false, CauseOfDeath.Spiked);
        }

        private static readonly AccessTools.FieldRef<SpikeAttack, StickyRoundedRectangle> groundRef =
            AccessTools.FieldRefAccess<SpikeAttack, StickyRoundedRectangle>("attachedGround");

        // Frees the icicle from its spike and lets it fall, pushed along its tip.
        private static void Detach(Icicle ice, Fix dt)
        {
            // Repeat calls do nothing, so the velocity and ignored platform are set only once.
            if (ice.Falling) return;
            ice.Falling = true;
            var v = IcicleVelocity(ice, dt);

            // The platform the spike stood on is ignored for the start of the fall.
            var sp = ice.Spike;
            // Read while the spike still exists; it is destroyed a few lines below.
            ice.IgnoredPlatform =
                sp != null && !sp.IsDestroyed ? groundRef.Invoke(sp) : null;
            inertIds.Remove(ice.SpikeId);
            if (sp != null && !sp.IsDestroyed)
            {
                inertIds.Remove(sp.gameObject.GetInstanceID());
                FreezeManager.RemoveSkip(sp);
                // Taken out of its composite while its body index still resolves, before the spike
                // is destroyed.
                RemoveFromComposite(ice.SpikeId);
                sp.gameObject.SetActive(false);
                Updater.DestroyFix(sp.gameObject);
            }
            ice.Spike = null;

            // The icicle keeps the spike's last motion and gets an extra push toward its tip.
            ice.Velocity = v + Dir(ice.Rotation) * FreezeTuning.IcicleDetachSpeed;
            ice.FallTime = Fix.Zero;
            RemoveStand(ice);
            ice.Visual?.Detached();
            IceSounds.Play(IceSounds.Kind.Crack, 1f);
        }

        private static void RemoveFromComposite(int boxId)
        {
            var det = DetPhysics.Get();
            var bodyIndex = BoxIndex(boxId);
            if (bodyIndex < 0) return;
            var composite = det.boxes.physicsBodies[bodyIndex].compositeParent;
            if (!(composite is null) && !composite.IsDestroyed) det.RemoveBoxFromComposite(boxId, composite);
        }

        // Returns true when the icicle has to go.
        private static bool TickFalling(Icicle ice, Fix dt)
        {
            ice.FallTime += dt;
            ice.Velocity = ice.Velocity + Vec2.down * FreezeTuning.IcicleGravity * dt;
            ice.Center = ice.Center + ice.Velocity * dt;

            // The icicle turns toward its velocity, at a limited rate.
            if (Vec2.SqrMagnitude(ice.Velocity) > (Fix)1f)
            {
                // Dir is the rotation turned by -90 degrees, so the tip lines up with the velocity
                // when the rotation equals its angle plus pi/2. The loops wrap the difference into
                // [-pi, pi] so the turn goes the short way. Example: 3pi/2 becomes -pi/2.
                var wanted = Vec2.NormalizedVectorAngle(Vec2.NormalizedSafe(ice.Velocity))
                             + Fix.Pi * (Fix)0.5f - ice.Rotation;
                while (wanted > Fix.Pi) wanted -= Fix.PiTimes2;
                while (wanted < -Fix.Pi) wanted += Fix.PiTimes2;
                var maxTurn = FreezeTuning.IcicleTurnSpeed * dt;
                // Clamps the turn to maxTurn either way, so a sharp change of direction takes
                // several steps.
                ice.Rotation += Fix.Max(-maxTurn, Fix.Min(maxTurn, wanted));
            }

            // A fall ends after 6 seconds or once below the water line, whichever comes first.
            if (ice.FallTime > (Fix)6f || ice.Center.y < SceneBounds.WaterHeight)
            {
                DebugLastImpact = ice.Center;
                ice.Visual?.Finish(IcicleVisual.End.Splash);
                return true;
            }
            // The home platform is ignored only for the start of the fall.
            bool ignoreHome = ice.FallTime < FreezeTuning.IcicleIgnoreHomeTime;
            // A small circle at the tip and one as wide as the icicle around its middle both count
            // as impact.
            if (HitsSolid(Tip(ice), (Fix)0.25f, ice, ignoreHome)
                || HitsSolid(ice.Center, ice.Half.x, ice, ignoreHome) || HitsPlayer(ice))
            {
                Shatter(ice);
                return true;
            }
            return false;
        }

        private static bool HitsSolid(Vec2 point, Fix radius, Icicle ice, bool ignoreHome)
        {
            var hits = buffer;
            var count = DetPhysics.Get().CircleCastAll(point, radius, solidMask, ref hits);
            for (int i = 0; i < count; i++)
            {
                var fixTrans = hits[i].fixTrans;
                if (fixTrans == null || fixTrans.IsDestroyed) continue;
                // The bodies of other icicles still attached to spikes are passed through.
                if (IsInert(hits[i].instanceId)) continue;
                if (ignoreHome && ice.IgnoredPlatform != null
                    && fixTrans.gameObject == ice.IgnoredPlatform.gameObject) continue;
                // Icicle stands are passed.
                var platform = fixTrans.GetComponent<StickyRoundedRectangle>();
                // IsStand returns false for null, so a hit without a platform component counts as
                // solid.
                if (IsStand(platform)) continue;
                return true;
            }
            return false;
        }

        // Frozen players are skipped.
        private static bool HitsPlayer(Icicle ice)
        {
            var hits = buffer;
            var count = DetPhysics.Get().CircleCastAll(Tip(ice), Fix.Max(ice.Half.x, (Fix)0.35f), playerMask, ref hits);
            for (int i = 0; i < count; i++)
            {
                var fixTrans = hits[i].fixTrans;
                if (fixTrans == null || fixTrans.IsDestroyed) continue;
                if (FreezeManager.IsFrozen(fixTrans.gameObject)) continue;
                return true;
            }
            return false;
        }

        private static void Shatter(Icicle ice)
        {
            DebugLastImpact = ice.Center;
            // Kills unfrozen players around the icicle's middle.
            var hits = buffer;
            var count = DetPhysics.Get().CircleCastAll(ice.Center, FreezeTuning.IcicleBreakRadius, playerMask, ref hits);
            for (int i = 0; i < count; i++)
            {
                var fixTrans = hits[i].fixTrans;
                if (fixTrans == null || fixTrans.IsDestroyed) continue;
                if (FreezeManager.IsFrozen(fixTrans.gameObject)) continue;
                Kill(fixTrans.gameObject, ice.OwnerId);
            }
            ice.Visual?.Finish(IcicleVisual.End.Shatter);
        }

        private sealed class Icicle
        {
            // The spike the icicle was made from.
            public SpikeAttack Spike;
            public int SpikeId;
            public Vec2 Center, PrevCenter;
            public Fix Rotation;
            public Vec2 Half;
            public StickyRoundedRectangle Stand;
            public int OwnerId;

            public bool Falling;
            public int Layers = 1;
            public Vec2 Velocity;
            public Fix FallTime;
            public StickyRoundedRectangle IgnoredPlatform;
            public IcicleVisual Visual;
        }

        private static readonly List<Icicle> icicles = new List<Icicle>();
        // Bodies of our icicles that no longer count as hazard or landing surface.
        private static readonly HashSet<int> inertIds = new HashSet<int>();
        /// <summary>
        /// Shared by every cast here; its contents are valid only until the next cast.
        /// </summary>
        private static readonly PhysicsParent[] buffer = new PhysicsParent[16];
        private static int playerMask = -1;
        private static int solidMask = -1;

        public static void ResetAll()
        {
            // Clears bookkeeping only; the layer masks stay cached.
            icicles.Clear();
            inertIds.Clear();
            landedOnTip.Clear();
            DebugLastImpact = Vec2.zero;
        }

        // Players who landed on a tip this step.
        private static readonly List<GameObject> landedOnTip = new List<GameObject>();
    }

    // Reports landings on icicle stands, with the velocity from before the landing.
    [HarmonyPatch(typeof(PlayerPhysics), "CollideWithGround")]
    internal static class Patch_PlayerPhysics_IcicleLanding
    {
        private static void Prefix(PlayerPhysics __instance, out Vec2 __state)
        {
            var body = __instance.GetComponent<PlayerBody>();
            // Taken before CollideWithGround runs, because the landing changes the velocity.
            __state = body != null ? body.selfImposedVelocity + body.externalVelocity : Vec2.zero;
        }

        private static void Postfix(PlayerPhysics __instance, RaycastInformation collision, Vec2 __state)
        {
            var ft = collision.pp.fixTrans;
            var stand = ft != null && !ft.IsDestroyed ? ft.GetComponent<StickyRoundedRectangle>() : null;
            if (stand != null && Icicles.IsStand(stand)) Icicles.OnLanded(__instance, stand, __state);
        }
    }

    // Casting a spike again must not reuse one that became an icicle.
    [HarmonyPatch(typeof(Spike), "CastSpike")]
    internal static class Patch_Spike_KeepIcicle
    {
        private static readonly AccessTools.FieldRef<Spike, SpikeAttack> currentRef =
            AccessTools.FieldRefAccess<Spike, SpikeAttack>("currentSpike");
        private static void Prefix(Spike __instance)
        {
            var current = currentRef(__instance);
            if (current is object && Icicles.IsIcicle(current))
                currentRef(__instance) = null;
        }
    }

    // Lets the pick grab an icicle by handing it the ground its spike was attached to,
    // then puts the player's platform offset back.
    [HarmonyPatch(typeof(MachoThrow2), "pickUpNearbyAttachables")]
    internal static class Patch_MachoThrow2_PickIcicle
    {
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerPhysics> physicsRef =
            AccessTools.FieldRefAccess<MachoThrow2, PlayerPhysics>("physics");
        private static readonly MethodInfo localPosSetter =
            AccessTools.PropertySetter(typeof(PlayerPhysics), "LocalPlatformPos");
        private static readonly AccessTools.FieldRef<SpikeAttack, StickyRoundedRectangle> groundRef =
            AccessTools.FieldRefAccess<SpikeAttack, StickyRoundedRectangle>("attachedGround");

        private struct Saved
        {
            public PlayerPhysics Physics;
            public Fix LocalPos;
        }

        private static void Prefix(MachoThrow2 __instance, ref StickyRoundedRectangle srr, out Saved __state)
        {
            // Left at default when nothing is swapped, so Postfix finds no Physics and restores
            // nothing.
            __state = default;
            var spike = Icicles.SpikeOf(srr);
            StickyRoundedRectangle attachedGround = null;
            if (spike != null && !spike.IsDestroyed) attachedGround = groundRef(spike);
            var p = physicsRef(__instance);
            if (attachedGround == null || attachedGround.IsDestroyed || p == null) return;

            // The player's own offset is saved so Postfix can put it back after the pick.
            __state = new Saved { Physics = p, LocalPos = p.LocalPlatformPos };
            srr = attachedGround;
            // The method uses the stored local offset, so it is set to the spike's own.
            localPosSetter.Invoke(p, new object[] { spike.LocalPlatformPosition });
        }

        private static void Postfix(Saved __state)
        {
            if (__state.Physics != null) localPosSetter.Invoke(__state.Physics, new object[] { __state.LocalPos });
        }
    }

    // Our ice platforms are never shrunk.
    [HarmonyPatch(typeof(MachoThrow2), "shrinkPlatform")]
    internal static class Patch_MachoThrow2_KeepIcePlatforms
    {
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerPhysics> physicsRef =
            AccessTools.FieldRefAccess<MachoThrow2, PlayerPhysics>("physics");

        private static bool Prefix(MachoThrow2 __instance)
        {
            var p = physicsRef(__instance);
            var ground = p != null ? p.getAttachedGround() : null;
            // Returning false makes Harmony skip shrinkPlatform; it runs only when there is no
            // live ground or the ground is not one of ours.
            return ground == null || ground.IsDestroyed || !IceBoulders.IsOurs(ground);
        }
    }
}
