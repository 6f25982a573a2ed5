/*
 * Tracks missiles whose engines the freeze has killed and decides what becomes of them. KillEngine
 * puts out the missile, records it and turns on gravity with zero velocity and some spin, after
 * which the Harmony prefixes skip its Update and UpdateSim. Tick drops destroyed entries and
 * explodes any recorded missile that has fallen to within 0.4 of the water height, except on space
 * levels. IgnoreSteering and the SparkShot patch keep a SparkShot from steering a frozen or
 * engine-dead body by hiding the body reference during its UpdateSim.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using Multiplayer;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    // Missiles whose engine was killed by the freeze. They stop updating, fall under gravity and explode once
    // they reach the water line.
    internal static class MissileFreeze
    {
        /// <summary>
        /// Reads the private smoke particle system of Missile.
        /// </summary>
        static readonly AccessTools.FieldRef<Missile, ParticleSystem> smokeRef = AccessTools.FieldRefAccess<Missile, ParticleSystem>("particleSmoke");

        // Missiles whose engine we killed. Destroyed entries are dropped in Tick.
        static readonly List<Missile> dead = new List<Missile>();

        public static bool IsDead(Missile missile)
        {
            for (int i = 0; i < dead.Count; i++) if (dead[i] == missile) return true;
            return false;
        }

        // A frozen or engine-dead missile must not be steered by a SparkShot.
        public static bool IgnoreSteering(BoplBody body)
        {
            // A null or destroyed body is not ignored.
            if (body == null || body.IsDestroyed) return false;
            // Any frozen body is ignored, whether or not it is a missile.
            if (FreezeManager.IsFrozen(body.gameObject)) return true;
            Missile missile = body.GetComponent<Missile>();
            return missile != null && IsDead(missile);
        }

        public static void Extinguish(Missile missile)
        {
            if (missile.flameAnimator != null) missile.flameAnimator.gameObject.SetActive(false);
            ParticleSystem smoke = smokeRef(missile);
            // Emission stops for the system and its children, while particles already emitted live
            // out their lifetime.
            if (smoke != null) smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            SpriteRenderer sr = missile.GetComponent<SpriteRenderer>();
            // The steam puff uses the sprite's sorting layer two orders above it, or layer 0 and
            // order 100 when there is no sprite.
            IceVisuals.SteamPuff(missile.transform.position, 0.5f, sr != null ? sr.sortingLayerID : 0, sr != null ? sr.sortingOrder + 2 : 100);
            Sfx.Play("endEngine");
        }

        public static void KillEngine(Missile missile)
        {
            // Repeat calls do nothing, so a missile is listed and puts out its effects at most
            // once.
            if (missile == null || missile.IsDestroyed || IsDead(missile)) return;

            Extinguish(missile);

            dead.Add(missile);
            IPhysicsCollider col = missile.GetComponent<IPhysicsCollider>();
            if (PhysicsUtil.IsAlive(col))
            {
                PhysicsUtil.SetGravityScale(col, Fix.One);
                col.velocity = Vec2.zero;
                // Gravity at scale 1 with zero velocity makes it drop from rest, and the angular
                // velocity of 3 makes it tumble.
                col.angularVelocity = (Fix)3;
            }
        }

        // Every engine-dead missile still in play is checked against the water line once per tick.
        public static void Tick()
        {
            // Iterating backwards lets RemoveAt run without skipping the entry that shifts into
            // the removed slot.
            for (int i = dead.Count - 1; i >= 0; i--)
            {
                Missile missile = dead[i];
                if (missile == null || missile.IsDestroyed) { dead.RemoveAt(i); continue; }
                FixTransform ft = missile.GetComponent<FixTransform>();
                if (ft == null || ft.IsDestroyed) { dead.RemoveAt(i); continue; }
                // Space levels have no water line, so the missile stays listed and keeps falling.
                if (Constants.isSpaceLevel) continue;
                // For example, with water height -10 the missile explodes once its y is -9.6 or
                // lower.
                if (ft.position.y > SceneBounds.WaterHeight + (Fix)0.4) continue;

                Explode(missile, ft);
                dead.RemoveAt(i);
            }
        }

        static void Explode(Missile missile, FixTransform ft)
        {
            if (missile.onHitExplosionPrefab != null)
            {
                // The explosion is spawned at the missile's position and sized to the missile's
                // scale; without a prefab only the sound and the removal happen.
                var boom = FixTransform.InstantiateFixed(missile.onHitExplosionPrefab, ft.position);
                boom.GetComponent<IPhysicsCollider>().Scale = ft.Scale;
            }
            if (!string.IsNullOrEmpty(missile.soundEffectOnCol)) Sfx.Play(missile.soundEffectOnCol);
            Updater.DestroyFix(missile.gameObject);
        }

        public static void ResetAll()
        {
            dead.Clear();
        }
    }

    // An engine-dead missile skips its simulation update.
    [HarmonyPatch(typeof(Missile), "UpdateSim")]
    static class Patch_Missile_UpdateSim
    {
        /// <summary>
        /// Returning false skips the original UpdateSim for engine-dead missiles.
        /// </summary>
        static bool Prefix(Missile __instance) { return !MissileFreeze.IsDead(__instance); }
    }

    [HarmonyPatch(typeof(Missile), "Update")]
    static class Patch_Missile_Update
    {
        static bool Prefix(Missile __instance)
        {
            if (MissileFreeze.IsDead(__instance)) return false;
            // Frozen missiles skip Update only while FreezeManager reports skips; HasSkips is
            // checked first so IsFrozen is not called otherwise.
            return !FreezeManager.HasSkips || !FreezeManager.IsFrozen(__instance.gameObject);
        }
    }

    // The SparkShot's body is hidden from its update while it must not be steered, and restored in a finalizer.
    [HarmonyPatch(typeof(SparkShot), "UpdateSim")]
    static class Patch_SparkShot_UpdateSim
    {
        static readonly AccessTools.FieldRef<SparkShot, BoplBody> sparkBodyRef = AccessTools.FieldRefAccess<SparkShot, BoplBody>("sparkBody");

        /// <summary>
        /// A single static slot holds the instance and its body from Prefix to Finalizer of the
        /// same call.
        /// </summary>
        static SparkShot owner;
        static BoplBody stashed;

        static void Prefix(SparkShot __instance)
        {
            BoplBody body = sparkBodyRef(__instance);
            if (!MissileFreeze.IgnoreSteering(body)) return;
            owner = __instance;
            stashed = body;
            // The field stays null only for the length of the original UpdateSim.
            sparkBodyRef(__instance) = null;
        }

        static Exception Finalizer(Exception __exception)
        {
            // The finalizer runs whether or not UpdateSim threw, so the body is always put back.
            if (owner != null)
            {
                sparkBodyRef(owner) = stashed;
                owner = null;
                stashed = null;
            }
            // Returning the exception unchanged lets Harmony rethrow it, or nothing when there was
            // none.
            return __exception;
        }
    }
}
