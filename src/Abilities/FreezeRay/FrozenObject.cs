using System;
using System.Collections.Generic;
using HarmonyLib;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay.Combos;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
	/// <summary>A frozen object, and how it ends. What it is decides
	/// much: a black hole gets a stand of ice, a missile's engine dies
	/// with the block.</summary>
	internal sealed class FrozenObject : FrozenEntry
	{
		readonly FixTransform fixTrans;
		readonly bool isBlackHole;
		readonly bool isArrow;
		readonly Missile missile;
		readonly bool isExplosive;
		StickyRoundedRectangle stand;
		bool trampoline;
		readonly List<SpriteRenderer> tinted = new List<SpriteRenderer>();
		readonly List<Color> originalColors = new List<Color>();

		public FrozenObject(GameObject go) : base(go)
		{
			fixTrans = go.GetComponent<FixTransform>();
			isBlackHole = go.GetComponent<BlackHole>() != null;
			isArrow = go.GetComponent<Arrow>() != null;
			missile = go.GetComponent<Missile>();
			// Bombs of every kind count as explosive.
			isExplosive = missile != null || go.GetComponent<Grenade>() != null || go.GetComponent<Mine>() != null
				|| go.GetComponent<SmokeGrenadeExplode2>() != null || go.GetComponent<GrenadeExplode>() != null;
		}

		/// <summary>A black hole has no body, so no rope or hook touches it.</summary>
		public bool Hookable => !isBlackHole;
		protected override bool Slidable => true;

		/// <summary>The block's real side — measured from the frozen shape
		/// where it has one.</summary>
		public override Fix CubeSide
		{
			get
			{
				var side = (Fix)1;
				if (isArrow) return (Fix)1.6 * IceScale; // An arrow gets a fixed side.
				var circle = Go != null ? Go.GetComponent<DPhysicsCircle>() : null;
				var box = Go != null ? Go.GetComponent<DPhysicsBox>() : null;
				if (circle != null) side = circle.radius * (Fix)2;
				else if (box != null)
				{
					var shape = box.CalcExtents();
					side = Fix.Max(shape.x, shape.y) * (Fix)2;
				}
				var result = Fix.Max(side * (Fix)1.7, (Fix)0.9);
				if (!isBlackHole) result = Fix.Min(result, (Fix)4);
				return result * IceScale;
			}
		}

		public int InstanceId { get; private set; }

		/// <summary>Whether an object may be frozen — plain solid things and
		/// projectiles, not platforms or players.</summary>
		public static bool CanFreeze(GameObject go)
		{
			if (go.GetComponent<FixTransform>() == null) return false;
			// Platforms and players are not frozen as objects.
			if (go.GetComponent<StickyRoundedRectangle>() != null) return false;
			if (go.GetComponent<SlimeController>() != null) return false;
			return go.GetComponent<BoplBody>() != null || go.GetComponent<Projectile>() != null
				|| go.GetComponent<Item>() != null || go.layer == GameLayers.Projectile;
		}

		public void Begin()
		{
			Duration = isBlackHole ? FreezeTuning.BlackHoleFreezeTime : FreezeTuning.ObjectFreezeTime;
			Remaining = Duration;
			InstanceId = Go.GetInstanceID();
			FreezeParts();
			FreezeManager.RegisterObject(this);
			if (missile != null) MissileFreeze.Extinguish(missile);

			if (isBlackHole)
			{
				// With no shape to freeze, a flat piece of ice stands in for
				// it — the same one built for a trampoline to bounce off.
				SpawnStand();
				// A negative-mass one makes the stand a trampoline.
				var bh = Go.GetComponent<BlackHole>();
				trampoline = bh != null && bh.GetMass() < Fix.Zero;
			}

			// A teleport indicator keeps running through the freeze.
			if (Go.GetComponent<TeleportIndicator>() != null)
				KeepRunning<TeleportIndicator>();

			// A frozen smoke bomb is marked as icy.
			if (Go.GetComponent<SmokeGrenadeExplode2>() != null)
				IcySmokeBomb.Mark(Go);

			foreach (var ren in isBlackHole ? new SpriteRenderer[0] : Go.GetComponentsInChildren<SpriteRenderer>())
			{
				if (IceGlaze.IsGlaze(ren)) continue; // our glaze must shatter, not re-tint
				if (!Tintable(ren)) continue;        // near-black and additive sprites — never tinted
				tinted.Add(ren);
				originalColors.Add(ren.color);
				ren.color = IceVisuals.Frosted(ren.color, 0.65f);
			}
			Visual = IceBlock.Create(this, Go, IceBlock.Style.Object);
			IceSounds.Play(IceSounds.Kind.Freeze);
		}
		/// <summary>Whether a sprite may be tinted at all — not near-black
		/// ones, nor those drawn with an additive shader.</summary>
		static bool Tintable(SpriteRenderer ren)
		{
			if (ren.color.maxColorComponent < 0.05f) return false;
			var mat = ren.sharedMaterial;
			return mat == null || mat.shader == null
				|| mat.shader.name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) < 0;
		}

		void SpawnStand()
		{
			if (fixTrans == null) return;
			stand = IceStands.Spawn(Go, fixTrans.position, CubeSide);
		}

		/// <summary>Reach of the block, for deciding what has hit it.</summary>
		Fix DamageRadius() => CubeSide * (Fix)0.5;

		public override void Tick(Fix dt, bool timeStopped)
		{
			base.Tick(dt, timeStopped);
			if (Ended || timeStopped || fixTrans == null || fixTrans.IsDestroyed) return;

			// Anything damaging near the block ends it on the spot, unless
			// the frozen thing is itself a bomb.
			if (!isExplosive && FreezeManager.AnyDamagingNear(fixTrans.position, DamageRadius(), InstanceId))
			{
				BreakIce();
				return;
			}
			SetAnchored(RopeAnchors.IsAnchored(fixTrans));

			// A negative-mass black hole's stand bounces what lands on it.
			if (trampoline && stand != null) IceTrampoline.Bounce(stand);
		}

		public override bool IsValid()
		{
			return Go != null && Go.activeInHierarchy && fixTrans != null && !fixTrans.IsDestroyed;
		}

		public override void OnTimeout()
		{
			Release(restoreVelocity: missile == null);
			FinishVisual(MeltingFromHeat ? IceBlock.EndEffect.Melted : IceBlock.EndEffect.Shatter);
			if (MeltingFromHeat) IceSounds.Play(IceSounds.Kind.Melt);
			if (missile != null) MissileFreeze.KillEngine(missile);
		}

		/// <summary>A player walking into the block slides it away: the
		/// harder the push, the faster it goes.</summary>
		public void OnContact(PhysicsParent other)
		{
			if (Ended) return;
			var otherTrans = other.fixTrans;
			if (otherTrans == null || otherTrans.IsDestroyed) return;
			var go = otherTrans.gameObject;
			if (go.layer != GameLayers.Player || FreezeManager.IsFrozen(go)) return;
			var mover = go.GetComponent<PlayerBody>();
			if (mover == null) return;

			var stepped = PusherMoveThisTick(mover);
			var outward = Vec2.NormalizedSafe(fixTrans.position - mover.position);
			var inward = Vec2.Dot(stepped, outward);
			if (inward <= Fix.Zero) return; // only from the mover's side

			// The speed it was pushed at, floored so any touch at all
			// moves it a little.
			var speed = Fix.Max(inward / GameTime.FixedTimeStep * FreezeTuning.PushSpeedFactor, FreezeTuning.PushMinSpeed);
			SlidePush(outward, speed);
		}

		protected override void Release(bool restoreVelocity)
		{
			if (Ended) return;
			base.Release(restoreVelocity);
			FreezeManager.UnregisterObject(this);
			if (stand != null) { IceStands.Remove(stand); stand = null; }
			// The tint comes off once the block ends.
			for (int i = 0; i < tinted.Count; i++) if (tinted[i] != null) tinted[i].color = originalColors[i];
			tinted.Clear();
			originalColors.Clear();
		}
	}
}
