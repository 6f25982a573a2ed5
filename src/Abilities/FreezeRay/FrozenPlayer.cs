using System;
using HarmonyLib;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay.Combos;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
	/// <summary>A frozen player and how they came to be frozen — a plain
	/// ice block, one frozen stiff no matter what they did, or the deep
	/// cold that melts off after a second.</summary>
	internal sealed class FrozenPlayer : FrozenEntry
	{
		public enum Kind { Normal, Rock, BeamMelt, Brief, BeamFrozen }

		bool jumpWasDown;

		static readonly AccessTools.FieldRef<Player, Player.InputProfile> inputsRef = AccessTools.FieldRefAccess<Player, Player.InputProfile>("Inputs");
		public readonly PlayerCollision Collision;
		public readonly Kind Type;
		readonly Beam beam;
		public int MashCount { get; private set; }
		Fix mashStep = FreezeTuning.MashFirstStep;

		public FrozenPlayer(GameObject go, PlayerCollision collision, Kind kind) : base(go)
		{
			Collision = collision;
			Type = kind;
			if (kind == Kind.BeamMelt) beam = go.GetComponent<Beam>();
		}

		public void Begin()
		{
			// Freeze starts knowing how it ends — for a rock, by shattering.
			Duration = Type switch
			{
				Kind.Rock => FreezeTuning.RockFreezeTime,
				Kind.BeamMelt => FreezeTuning.BeamMeltTime,
				Kind.Brief => FreezeTuning.BriefFreezeTime,
				Kind.BeamFrozen => FreezeTuning.BeamFrozenTime,
				_ => FreezeTuning.PlayerFreezeTime,
			};
			Remaining = Duration;
			FreezeParts();
			jumpWasDown = JumpDown();
			// The frozen player takes no damage while held.
			if (Collision != null) Collision.SetInvulnerable(true, 1048576u);
			// Leave the beam be until the cold lets go — overcharging waits.
			if (beam != null) BeamOvercharge.OnBeamFrozen(beam);
			Visual = IceBlock.Create(this, Go, Type == Kind.BeamMelt ? IceBlock.Style.Melting : IceBlock.Style.Player);
			IceSounds.Play(IceSounds.Kind.Freeze);
		}

		public override void Refresh()
		{
			if (Type == Kind.Normal || Type == Kind.Brief || Type == Kind.BeamFrozen) base.Refresh();
		}

		public override bool IsValid() => Go != null && Go.activeInHierarchy && (Collision == null || !Collision.IsDestroyed);

		/// <summary>A player walking into a frozen player pushes them along.</summary>
		public void TryPush(CollisionInformation info)
		{
			if (Ended) return;
			var mover = info.colliderPP.fixTrans;
			if (mover == null || mover.IsDestroyed || mover.gameObject.layer != GameLayers.Player || FreezeManager.IsFrozen(mover.gameObject)) return;
			var moverBody = mover.GetComponent<PlayerBody>();
			var thisBody = Go.GetComponent<PlayerBody>();
			if (moverBody == null || thisBody == null) return;

			var stepped = PusherMoveThisTick(moverBody);
			// Only from the mover's side; overlapping squeezes and head-ons
			// settle in the physics as they always have.
			var outward = Vec2.NormalizedSafe(thisBody.position - moverBody.position);
			if (Vec2.Dot(stepped, outward) <= Fix.Zero) return;

			// Grounded, the carry goes along the frozen player's own ground
			// under them — walking across follows it whatever its slant:
			// up it, down it, or as far around as it bends.
			var phys = Go.GetComponent<PlayerPhysics>();
			var attached = phys != null && phys.IsGrounded() ? phys.getAttachedGround() : null;
			if (attached != null && !attached.IsDestroyed && attached.gameObject.activeInHierarchy)
			{
				var along = Vec2.NormalizedSafe(attached.forwardsDirection(thisBody));
				var progress = Vec2.Dot(stepped, along);
				if (progress * Vec2.Dot(outward, along) <= Fix.Zero) return;
				phys.AttachToGround(attached, thisBody.position + along * progress * FreezeTuning.FrozenPlayerPushFactor);
				return;
			}
			thisBody.position += outward * Vec2.Dot(stepped, outward) * FreezeTuning.FrozenPlayerPushFactor;
		}

		public override void Tick(Fix dt, bool timeStopped)
		{
			base.Tick(dt, timeStopped);
			if (Ended || timeStopped) return;
			if (Type == Kind.Normal || Type == Kind.Brief || Type == Kind.BeamFrozen) CheckMash();
		}

		bool JumpDown()
		{
			var player = Collision != null && !Collision.IsDestroyed ? PlayerHandler.Get().GetPlayer(Collision.GetPlayerId()) : null;
			var inputs = player != null ? inputsRef(player) : null;
			return inputs != null && inputs.jumpButton_IS_DOWN;
		}

		/// <summary>The jump is fresh each press, so holding it does not
		/// cheat — and each press steps more than the last.</summary>
		void CheckMash()
		{
			var jumpDown = JumpDown();
			if (jumpDown && !jumpWasDown)
			{
				Remaining -= mashStep;
				mashStep *= FreezeTuning.MashGrowth;
				MashCount++;
				Visual?.Struggle();
				IceSounds.Play(IceSounds.Kind.Crack);
			}
			jumpWasDown = jumpDown;
		}

		public override void OnTimeout()
		{
			switch (Type)
			{
				case Kind.Rock:
					Release(restoreVelocity: true);
					Visual?.Finish(IceBlock.EndEffect.Shatter);
					IceSounds.Play(IceSounds.Kind.Shatter);
					break;
				case Kind.BeamMelt:
					// It doesn't shatter: it thaws out and the beam goes
					// wild — the deep cold is spent building it.
					Release(restoreVelocity: true);
					Visual?.Finish(IceBlock.EndEffect.Melted);
					BeamOvercharge.Start(beam);
					break;
				default:
					Release(restoreVelocity: true);
					// Melted ice is done; nothing is left for it to break
					// into. Unheated ice breaks for real.
					Visual?.Finish(MeltingFromHeat ? IceBlock.EndEffect.Melted : IceBlock.EndEffect.Shatter);
					IceSounds.Play(MeltingFromHeat ? IceSounds.Kind.Melt : IceSounds.Kind.Shatter);
					break;
			}
		}

		/// <summary>Anything that hits the block does it, jump or none.</summary>
		public void Break() => Break(IceBlock.EndEffect.Shatter);

		void Break(IceBlock.EndEffect effect)
		{
			if (Ended) return;
			Release(restoreVelocity: true);
			Visual?.Finish(effect);
			IceSounds.Play(IceSounds.Kind.Shatter);
			// If the break throws the player, that throw is theirs — not
			// the enemy's. Exempt both components that could be hit.
			var exempt = new System.Collections.Generic.List<PlayerCollision> { Collision };
			var ability = Go.GetComponent<AbilityMonoBehaviour>();
			var slime = ability != null ? ability.GetSlimeController() : null;
			if (slime != null && !slime.IsDestroyed && slime.GetPlayerCollision() != null) exempt.Add(slime.GetPlayerCollision());
			FreezeManager.GiveGrace(exempt, FreezeTuning.BreakGraceTime);
			if (Type == Kind.BeamMelt) BeamOvercharge.Start(beam);
		}

		protected override void Release(bool restoreVelocity)
		{
			if (Ended) return;
			base.Release(restoreVelocity);
			if (Collision != null && !Collision.IsDestroyed) Collision.SetInvulnerable(false, 1048576u);
		}
	}
}
