using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay.Combos;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
	/// <summary>A player or object held still. Each knows its own end — the
	/// moment shown, and what it leaves behind.</summary>
	internal abstract class FrozenEntry
	{
		public readonly GameObject Go;
		public Fix Remaining;
		/// <summary>Full freeze time, so the ice can read how worn it is.</summary>
		public Fix Duration;
		protected IceBlock Visual;
		protected IPhysicsCollider physicsCollider;
		bool physicsFrozen;
		readonly FixTransform rootTransform;

		protected FrozenEntry(GameObject go)
		{
			Go = go;
			rootTransform = go.GetComponent<FixTransform>();
		}

		/// <summary>Heat advances an ice block's end: a tick's worth of the
		/// block's life, scaled by how hot it is.</summary>
		public void ApplyHeat(Fix dt)
		{
			// Reset on every call, so heat from an earlier tick does not linger once heat is gone
			// or the transform is destroyed.
			HeatLevel = Fix.Zero;
			if (!Heat.Any || rootTransform == null || rootTransform.IsDestroyed) return;
			var at = rootTransform.position;
			HeatLevel = Heat.At(at);
			if (Heat.IsBlasted(at))
			{
				// An explosion's centre does not thaw — it's too much heat
				// for any ice. The block goes away at once.
				HeatLevel = Fix.Max(HeatLevel, (Fix)2);
				Remaining = Fix.Zero;
			}
			else if (HeatLevel > Fix.Zero)
			{
				// At heat 1 a block loses its whole Duration over one unit of dt, whatever that
				// Duration is; at heat 2 it goes in half that. For example, Duration 3, heat 1 and
				// dt 1/60 take 0.05 per tick.
				Remaining -= HeatLevel * Duration * dt;
			}
		}
		public abstract bool IsValid();
		public virtual void Refresh() => Remaining = Duration;
		public virtual void Tick(Fix dt, bool timeStopped)
		{
			// Pinned bodies have any force that built up cleared every tick.
			if (physicsFrozen && pinned) PhysicsUtil.ClearForce(physicsCollider);
		}
		public virtual void BreakIce()
		{
			if (Ended) return;
			Release(restoreVelocity: true);
			FinishVisual(IceBlock.EndEffect.Shatter);
			IceSounds.Play(IceSounds.Kind.Shatter);
		}
		public abstract void OnTimeout();

		public void BounceVisual() => Visual?.Bounce();

		/// <summary>A ray that hit the block washes this over it — a hot
		/// ray's fire, the Rainbow's colours, a bomb's melt.</summary>
		public void RayHitVisual(RayBounce.Kind kind, Color color, float power)
			=> Visual?.RayHit(kind, color, power);

		bool pinned;
		bool massChanged;
		Fix savedInverseMass;
		Vec2 savedVelocity;
		Fix savedAngularVelocity;
		Fix savedGravityScale;
		Fix savedAirDrag;
		Fix savedRotationalDrag;
		PlayerBody playerBody;
		Vec2 savedSelfImposedVelocity;
		Vec2 savedExternalVelocity;

		/// <summary>Roughness shown, from how much of the freeze is left.</summary>
		public int CrackStage
		{
			get
			{
				// This guards the division below when there is no freeze time.
				if (Duration <= Fix.Zero) return 0;
				var left = Remaining / Duration;
				// For example, 1.5 left of 3 gives 0.5, which is stage 1.
				return left > (Fix)0.6 ? 0 : left > (Fix)0.35 ? 1 : left > (Fix)0.15 ? 2 : 3;
			}
		}

		/// <summary>Each freeze preserves an additional layer over the one before.</summary>
		public int IceLayers { get; private set; } = 1;

		public void AddLayer()
		{
			// Layers stop at MaxLayers, but the freeze time still refreshes.
			if (IceLayers < RayBounce.MaxLayers) IceLayers++;
			Refresh();
			Visual?.SetLayers(IceLayers);
			IceSounds.Play(IceSounds.Kind.Freeze, 0.8f);
		}

		public Vec2 Position
		{
			get
			{
				if (rootTransform == null || rootTransform.IsDestroyed) return Vec2.zero;
				return rootTransform.position;
			}
		}

		readonly List<MonoUpdatable> frozenParts = new List<MonoUpdatable>();

		/// <summary>Heat reaching the block right now (0–2).</summary>
		public Fix HeatLevel { get; private set; }

		/// <summary>Same heat, for the shader, which only deals in 0–1.</summary>
		public float Heat01 => Mathf.Clamp01((float)HeatLevel / 2f);

		/// <summary>Whether the block is visibly melting — that decides the
		/// sound and look when it finally ends.</summary>
		protected bool MeltingFromHeat => HeatLevel > Fix.Zero;

		/// <summary>Whether a visible block is part of this entry.</summary>
		internal bool HasIceBlock => Visual != null;

		public virtual Fix CubeSide => (Fix)2 * IceScale;

		/// <summary>Scales how big the block reads, relative to what we froze.</summary>
		public Fix IceScale { get; } = Fix.One;

		protected virtual bool Slidable => false;
		public bool Ended { get; private set; }

		/// <summary>True while something has the block by the hand (a rope),
		/// which pins it even when it otherwise slides.</summary>
		public bool Anchored { get; private set; }

		protected void FreezeParts()
		{
			// Passing true also gathers inactive children, so they too stay frozen.
			Go.GetComponentsInChildren(true, frozenParts);
			foreach (var part in frozenParts) FreezeManager.AddSkip(part);
			FreezePhysicsBody();
			playerBody = Go.GetComponent<PlayerBody>();
			if (playerBody != null)
			{
				savedSelfImposedVelocity = playerBody.selfImposedVelocity;
				savedExternalVelocity = playerBody.externalVelocity;
			}
		}

		/// <summary>Lets the parts of a given type keep running through the
		/// freeze after all.</summary>
		protected void KeepRunning<T>() where T : MonoUpdatable
		{
			// Walking backwards lets RemoveAt run without skipping the next part.
			for (int i = frozenParts.Count - 1; i >= 0; i--)
			{
				if (frozenParts[i] is T)
				{
					FreezeManager.RemoveSkip(frozenParts[i]);
					frozenParts.RemoveAt(i);
				}
			}
		}

		protected virtual void Release(bool restoreVelocity)
		{
			// Ended is set first, so a second Release, BreakIce or EndSilently does nothing.
			if (Ended) return;
			Ended = true;
			foreach (var part in frozenParts) FreezeManager.RemoveSkip(part);
			frozenParts.Clear();
			ReleasePhysicsBody(restoreVelocity);
			if (playerBody != null && !playerBody.IsDestroyed)
			{
				playerBody.selfImposedVelocity = restoreVelocity ? savedSelfImposedVelocity : Vec2.zero;
				playerBody.externalVelocity = restoreVelocity ? savedExternalVelocity : Vec2.zero;
			}
		}

		void FreezePhysicsBody()
		{
			var col = Go.GetComponent<IPhysicsCollider>();
			// Composite colliders and objects without a BoplBody stay unfrozen physically.
			// physicsFrozen then stays false, and release skips them.
			if (Go.GetComponent<BoplBody>() == null || !PhysicsUtil.IsAlive(col) || col.IsComposite()) return;

			physicsCollider = col;
			savedVelocity = col.velocity;
			savedAngularVelocity = col.angularVelocity;
			savedInverseMass = col.inverseMass;
			var body = PhysicsUtil.ReadBody(col);
			savedGravityScale = body.gravityScale;
			savedAirDrag = body.airDrag;
			savedRotationalDrag = body.rotationalDrag;
			physicsFrozen = true;

			// Sliding blocks are neither pinned nor made heavier. They are only stilled and
			// damped.
			if (Slidable)
			{
				var drag = FreezeTuning.SlideDragPerTick;
				// The block starts out still; the drag slows whatever push
				// it gets later.
				PhysicsUtil.EditBody(col, (ref PhysicsBody b) =>
				{
					b.velocity = Vec2.zero;
					b.angularVelocity = Fix.Zero;
					b.force = Vec2.zero;
					b.gravityScale = Fix.Zero;
					b.airDrag = drag;
					b.rotationalDrag = (Fix)0.6;
				});
				return;
			}

			// Lighter bodies are made as heavy as a pinned one.
			if (savedInverseMass > PhysicsUtil.PinnedInverseMass)
			{
				col.inverseMass = PhysicsUtil.PinnedInverseMass;
				massChanged = true;
			}
			PhysicsUtil.Pin(col);
			FreezeManager.RegisterPinned(col);
			pinned = true;
		}

		void ReleasePhysicsBody(bool restoreVelocity)
		{
			if (!physicsFrozen) return;
			physicsFrozen = false;
			// Unregister before the liveness check, so a destroyed collider is never left in the
			// pinned registry.
			if (pinned || Anchored) FreezeManager.UnregisterPinned(physicsCollider);
			bool wasAnchored = Anchored;
			Anchored = false;
			if (!PhysicsUtil.IsAlive(physicsCollider)) return;

			// An anchored block gets its own mass back.
			if (wasAnchored) physicsCollider.inverseMass = savedInverseMass;
			PhysicsUtil.ClearForce(physicsCollider);
			var gravity = savedGravityScale;
			var air = savedAirDrag;
			var rot = savedRotationalDrag;
			PhysicsUtil.EditBody(physicsCollider, (ref PhysicsBody b) =>
			{
				b.gravityScale = gravity;
				b.airDrag = air;
				b.rotationalDrag = rot;
			});
			if (massChanged) physicsCollider.inverseMass = savedInverseMass;
			// Without restoring, the body is released at rest.
			physicsCollider.velocity = restoreVelocity ? savedVelocity : Vec2.zero;
			physicsCollider.angularVelocity = restoreVelocity ? savedAngularVelocity : Fix.Zero;
		}

		/// <summary>Releases or returns the hold a rope has on this one.</summary>
		protected void SetAnchored(bool anchored)
		{
			// Only a frozen sliding body can be anchored, and setting the state it already has
			// does nothing.
			if (anchored == Anchored || !physicsFrozen || pinned || !PhysicsUtil.IsAlive(physicsCollider)) return;
			Anchored = anchored;
			if (anchored)
			{
				physicsCollider.inverseMass = PhysicsUtil.PinnedInverseMass;
				PhysicsUtil.Pin(physicsCollider);
				FreezeManager.RegisterPinned(physicsCollider);
			}
			else
			{
				FreezeManager.UnregisterPinned(physicsCollider);
				physicsCollider.inverseMass = savedInverseMass;
			}
		}

		/// <summary>A sliding block drops any gravity and steady force on it.</summary>
		public void HoldAgainstForces()
		{
			if (!physicsFrozen || pinned || !PhysicsUtil.IsAlive(physicsCollider)) return;
			PhysicsUtil.EditBody(physicsCollider, (ref PhysicsBody b) =>
			{
				b.force = Vec2.zero;
				b.gravityScale = Fix.Zero;
			});
		}

		protected static Vec2 PusherMoveThisTick(PlayerBody pusher)
		{
			var phys = pusher.GetComponent<PlayerPhysics>();
			if (phys != null && phys.IsGrounded())
			{
				var platform = phys.getAttachedGround();
				// The platform has already moved by the time this runs.
				if (platform != null && !platform.IsDestroyed)
					return platform.PositionFromLocalPlayerPos(phys.LocalPlatformPos, phys.radius) - pusher.prevPosition;
			}
			return pusher.position - pusher.prevPosition;
		}

		/// <summary>Adds velocity along a push direction toward a capped target.</summary>
		protected void SlidePush(Vec2 direction, Fix speed)
		{
			if (!physicsFrozen || pinned || Anchored || !PhysicsUtil.IsAlive(physicsCollider)) return;
			var progress = Vec2.Dot(physicsCollider.velocity, direction);
			// The push only tops velocity up to the target along the direction and never slows the
			// block. With a unit direction, a progress of 1 and a speed of 3 add 2.
			if (progress >= speed) return;
			physicsCollider.velocity = physicsCollider.velocity + direction * (speed - progress);
		}

		/// <summary>Released without the ice breaking — the block dropped
		/// quietly at expiry, or the whole lot clearing away.</summary>
		public void EndSilently()
		{
			Release(restoreVelocity: true);
			FinishVisual(IceBlock.EndEffect.None);
		}

		protected virtual void FinishVisual(IceBlock.EndEffect effect)
			=> Visual?.Finish(effect);

		/// <summary>Hook for removing extra presentation when a block ends.</summary>
		public virtual void AfterEnded() { }
	}
}
