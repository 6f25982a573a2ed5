/*
 * Keeps a static list of frozen Tesla coils, each built from a parent spark node, its child node
 * and the lightning line between them. TryFreeze maps a hit node or bolt to coil parents, and
 * FreezeCoil either refreshes an existing record or creates one. A new coil gets FreezeManager
 * skips on its orb animations and bolt components, a visual, and an ice platform over the line.
 * Tick, run with a step and a time-stop flag, drains each coil's time (faster under heat), keeps
 * the platform on the line, slows airborne players touching it, and ends expired coils. The
 * inert-id set is rebuilt from all coils after each change, and the touching set is refilled every
 * Tick.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos;

/// <summary>
/// Freezes a Tesla coil: the visible bolt becomes an ice boulder platform that follows the line,
/// and airborne players touching the coil are slowed.
/// </summary>
internal static class IceTesla
{
	/// <summary>
	/// Harmony accessors that read private SimpleSparkNode fields by name; the line box drives the
	/// platform, the inert set and the touch box.
	/// </summary>
	private static readonly AccessTools.FieldRef<SimpleSparkNode, DPhysicsBox> lineRef
		= AccessTools.FieldRefAccess<SimpleSparkNode, DPhysicsBox>("lightningLine");
	private static readonly AccessTools.FieldRef<SimpleSparkNode, SimpleSparkNode> parentRef
		= AccessTools.FieldRefAccess<SimpleSparkNode, SimpleSparkNode>("parentNode");
	private static readonly AccessTools.FieldRef<SimpleSparkNode, DPhysicsCircle> hitboxRef
		= AccessTools.FieldRefAccess<SimpleSparkNode, DPhysicsCircle>("hitbox");

	/// <summary>
	/// One frozen coil, looked up by Parent. Remaining counts down from Duration, and Layers starts
	/// at 1 and grows on refreeze up to RayBounce.MaxLayers. Paused lists every component given a
	/// skip so End can remove each one.
	/// </summary>
	private sealed class Coil
	{
		public SimpleSparkNode Parent;
		public SimpleSparkNode Child;
		public Fix Remaining;
		public Fix Duration;
		public Fix HeatLevel;
		public TeslaIceVisual Visual;
		/// <summary>
		/// Lets PauseLine skip a line it already paused; a different line object gets paused again.
		/// </summary>
		public DPhysicsBox PausedLine;
		public StickyRoundedRectangle Bridge;
		public Vec2 BridgeHalf;
		public int Layers = 1;
		public readonly List<MonoUpdatable> Paused = new List<MonoUpdatable>();
	}

	private static readonly List<Coil> coils = new List<Coil>();
	/// <summary>
	/// Instance ids of frozen node and line objects plus their physics parents, cleared and rebuilt
	/// by RefreshInert.
	/// </summary>
	private static readonly HashSet<int> inertIds = new HashSet<int>();
	/// <summary>
	/// One 16-entry result array shared by the box and circle queries.
	/// </summary>
	private static readonly PhysicsParent[] buffer = new PhysicsParent[16];
	/// <summary>
	/// -1 means the Player mask has not been looked up yet; the first Tick with coils resolves it.
	/// </summary>
	private static int playerMask = -1;
	/// <summary>
	/// Players already slowed in the current Tick, so a player touching the line and both nodes is
	/// slowed only once per tick.
	/// </summary>
	private static readonly HashSet<PlayerPhysics> touching = new HashSet<PlayerPhysics>();

	public static bool HasInert => inertIds.Count > 0;

	public static bool IsInert(int instanceId) => inertIds.Contains(instanceId);

	public static bool IsFrozen(SimpleSparkNode node)
	{
		if (node == null)
			return false;
		foreach (var c in coils)
		{
			if (c.Parent == node || c.Child == node)
				return true;
		}
		return false;
	}

	internal static void DebugSetRemaining(SimpleSparkNode node, float fraction)
	{
		foreach (var c in coils)
		{
			if (c.Parent == node || c.Child == node)
				c.Remaining = c.Duration * (Fix)fraction;
		}
	}

	internal static StickyRoundedRectangle DebugBridge(SimpleSparkNode node)
	{
		foreach (var c in coils)
		{
			if (c.Parent == node || c.Child == node)
				return c.Bridge;
		}
		return null;
	}

	public static bool IsBridge(StickyRoundedRectangle platform)
	{
		if (platform == null || coils.Count == 0)
			return false;
		foreach (var c in coils)
		{
			if (c.Bridge == platform)
				return true;
		}
		return false;
	}

	public static bool IsTouching(PlayerPhysics physics) => touching.Count > 0 && touching.Contains(physics);

	public static bool TryRefreshBridge(StickyRoundedRectangle platform)
	{
		foreach (var c in coils)
		{
			if (c.Bridge != platform)
				continue;
			// Hitting the platform itself refreshes the coil just as refreezing a node does.
			c.Remaining = c.Duration;
			c.Layers = Mathf.Min(c.Layers + 1, RayBounce.MaxLayers);
			return true;
		}
		return false;
	}

	public static int BridgeLayers(StickyRoundedRectangle platform)
	{
		if (platform == null)
			return 0;
		foreach (var c in coils)
		{
			if (c.Bridge == platform)
				return c.Layers;
		}
		return 0;
	}

	/// <summary>How much ice a single part of the node would contribute.</summary>
	public static int PartLayers(GameObject target)
	{
		if (target == null || coils.Count == 0)
			return 0;
		var node = target.GetComponent<SimpleSparkNode>();
		foreach (var c in coils)
		{
			// A node match is checked first, then the bolt object or any descendant of it; the
			// first matching coil in list order wins.
			if (node != null && (c.Parent == node || c.Child == node))
				return c.Layers;
			var line = c.Parent != null && !c.Parent.IsDestroyed ? lineRef(c.Parent) : null;
			if (line != null && !line.IsDestroyed
				&& (line.gameObject == target || target.transform.IsChildOf(line.transform)))
				return c.Layers;
		}
		return 0;
	}

	internal static void DebugExpire(SimpleSparkNode node)
	{
		foreach (var c in coils)
		{
			if (c.Parent == node || c.Child == node)
				c.Remaining = Fix.Zero;
		}
	}

	public static bool TryFreeze(GameObject target)
	{
		// Freezing a node or its bolt freezes the whole coil it belongs to.
		var node = target.GetComponent<SimpleSparkNode>();
		var nodes = new List<SimpleSparkNode>();
		if (node != null)
		{
			// A node with a child is a coil parent, and a live parent adds that parent. A node
			// with both adds two coils, and one with neither is frozen alone.
			if (node.childNode != null)
				nodes.Add(node);
			var parent = parentRef(node);
			if (parent != null && !parent.IsDestroyed)
				nodes.Add(parent);
			if (nodes.Count == 0)
				nodes.Add(node);
		}
		else if (target.GetComponentInParent<StretchableLightning>() != null)
		{
			// A hit on the bolt is mapped to its owner by scanning every node in the scene.
			var owner = FindLineOwner(target);
			if (owner == null)
				return false;
			nodes.Add(owner);
		}
		else
		{
			return false;
		}

		foreach (var n in nodes)
			FreezeCoil(n);
		// One sound per call, however many coils were frozen or refreshed.
		IceSounds.Play(IceSounds.Kind.Freeze, 1f);
		return true;
	}

	private static SimpleSparkNode FindLineOwner(GameObject lineObject)
	{
		foreach (var n in Object.FindObjectsOfType<SimpleSparkNode>())
		{
			var line = lineRef(n);
			if (line == null || line.IsDestroyed)
				continue;
			if (line.gameObject == lineObject || lineObject.transform.IsChildOf(line.transform))
				return n;
		}
		return null;
	}

	private static void FreezeCoil(SimpleSparkNode parent)
	{
		foreach (var existing in coils)
		{
			if (existing.Parent == parent)
			{
				// Refresh path: restores the full time and adds a layer without pausing anything
				// again.
				existing.Remaining = existing.Duration;
				existing.Layers = Mathf.Min(existing.Layers + 1, RayBounce.MaxLayers);
				return;
			}
		}

		var coil = new Coil
		{
			Parent = parent,
			Child = parent.childNode,
			Duration = FreezeTuning.TeslaFreezeTime,
			Remaining = FreezeTuning.TeslaFreezeTime,
		};
		coils.Add(coil);
		PauseNode(coil, coil.Parent);
		PauseNode(coil, coil.Child);
		PauseLine(coil);
		coil.Visual = TeslaIceVisual.Create();
		UpdateBridge(coil);
		// Rebuilt at once so the new coil's objects count as inert before the next Tick.
		RefreshInert();
	}

	/// <summary>
	/// The platform follows the visible bolt, sized from the line's extents.
	/// It is created only once and merely resized and moved afterwards.
	/// </summary>
	private static void UpdateBridge(Coil c)
	{
		var line = c.Parent != null && !c.Parent.IsDestroyed ? lineRef(c.Parent) : null;
		// A missing, inactive or uninitialised line removes the platform; since Tick calls this
		// each step, a returning line gets a fresh one.
		if (line == null || line.IsDestroyed || !line.gameObject.activeInHierarchy || !line.initHasBeenCalled)
		{
			RemoveBridge(c);
			return;
		}

		var fix = line.GetComponent<FixTransform>();
		var extents = line.CalcExtents();
		// Each half extent is floored at TeslaBridgeHalfHeight, so a very thin bolt still gets a
		// platform at least that tall.
		var half = new Vec2(Fix.Max(extents.x, FreezeTuning.TeslaBridgeHalfHeight),
			Fix.Max(extents.y, FreezeTuning.TeslaBridgeHalfHeight));
		// The line's offset is rotated by its right vector before adding the position, giving the
		// bolt's world centre.
		var center = fix.position + Vec2.ComplexMul(fix.right, fix.offset);
		var rotation = Vec2.NormalizedVectorAngle(fix.right);

		// Thickness is 60% of the half height, e.g. half.y 0.5 gives 0.3.
		var thickness = half.y * (Fix)0.6;
		if (c.Bridge == null || c.Bridge.IsDestroyed)
		{
			var box = IceBoulders.Create(center, half.x, half.y, thickness, true, PlatformType.Big, true);
			// On a failed create no bridge is stored, and the next Tick tries again.
			if (box == null)
				return;
			box.hitbox.rotation = rotation;
			c.Bridge = box.GetComponent<StickyRoundedRectangle>();
			c.BridgeHalf = half;
		}
		else
		{
			// Only reshape when the size has changed noticeably.
			if (Fix.Abs(half.x - c.BridgeHalf.x) > (Fix)0.05 || Fix.Abs(half.y - c.BridgeHalf.y) > (Fix)0.05)
			{
				IceBoulders.SetShape(c.Bridge.rr, half.x, half.y, thickness);
				c.BridgeHalf = half;
			}

			// The platform is moved and rotated every tick, even when its shape was not changed.
			IceStands.Place(c.Bridge, center, rotation);
		}
	}

	private static void RemoveBridge(Coil c)
	{
		if (c.Bridge != null)
			IceBoulders.Destroy(c.Bridge, true);
		c.Bridge = null;
	}

	private static void PauseNode(Coil coil, SimpleSparkNode node)
	{
		// Nodes without an orb animation add nothing to Paused.
		if (node == null || node.IsDestroyed || node.OrbAnimation == null)
			return;
		FreezeManager.AddSkip(node.OrbAnimation);
		coil.Paused.Add(node.OrbAnimation);
	}

	/// <summary>
	/// Pausing the line's animated components leaves its last rendered shape untouched.
	/// </summary>
	private static void PauseLine(Coil coil)
	{
		var line = lineRef(coil.Parent);
		if (line == null || line.IsDestroyed || coil.PausedLine == line)
			return;
		coil.PausedLine = line;

		// The true argument includes inactive children, so hidden parts of the bolt are paused
		// too.
		foreach (var mb in line.GetComponentsInChildren<MonoUpdatable>(true))
		{
			// Only the visible bolt and the animated sprite are paused.
			if (mb is StretchableLightning || mb is SpriteAnimator)
			{
				FreezeManager.AddSkip(mb);
				coil.Paused.Add(mb);
			}
		}
	}

	private static void RefreshInert()
	{
		inertIds.Clear();
		foreach (var coil in coils)
		{
			AddInert(coil.Parent);
			AddInert(coil.Child);
			var line = coil.Parent != null && !coil.Parent.IsDestroyed ? lineRef(coil.Parent) : null;
			if (line != null && !line.IsDestroyed)
				AddInert(line.gameObject);
		}
	}

	private static void AddInert(SimpleSparkNode node)
	{
		if (node != null && !node.IsDestroyed)
			AddInert(node.gameObject);
	}

	private static void AddInert(GameObject go)
	{
		// Both the object's own id and its colliders' physics-parent ids are added.
		inertIds.Add(go.GetInstanceID());
		// The components are the registered physics objects, which is what the movement filters see.
		foreach (var collider in go.GetComponentsInChildren<IPhysicsCollider>(true))
		{
			if (collider != null && !collider.IsDestroyed)
				inertIds.Add(collider.GetPhysicsParent().instanceId);
		}
	}

	public static void Tick(Fix dt, bool timeStopped)
	{
		// Cleared before the empty check, so IsTouching reports false once no coils remain.
		touching.Clear();
		if (coils.Count == 0)
			return;
		if (playerMask == -1)
			playerMask = LayerMask.GetMask("Player");

		// Walks backwards so RemoveAt does not skip the next coil.
		for (int i = coils.Count - 1; i >= 0; i--)
		{
			var coil = coils[i];
			bool parentAlive = coil.Parent != null && !coil.Parent.IsDestroyed;
			bool childAlive = coil.Child != null && !coil.Child.IsDestroyed;
			if (!parentAlive && !childAlive)
			{
				// Both ends gone: the coil ends with no effect and no sound.
				End(coil, IceBlock.EndEffect.None);
				coils.RemoveAt(i);
				continue;
			}
			// Runs every tick so a line that appears or is replaced gets paused.
			if (parentAlive)
				PauseLine(coil);
			// While time is stopped the timer, platform, slowing and visual all hold.
			if (timeStopped)
				continue;

			var center = Center(coil);
			coil.HeatLevel = Heat.Any ? Heat.At(center) : Fix.Zero;
			// Heat adds Duration times itself per second; e.g. Duration 4, heat 0.5, dt 0.02
			// drains 0.02 + 0.04 = 0.06, three times the normal rate.
			coil.Remaining -= dt + coil.HeatLevel * coil.Duration * dt;
			if (Heat.Any && Heat.IsBlasted(center))
			{
				// A blast ends the coil now, and raising heat to at least 1 makes it end as
				// Melted.
				coil.HeatLevel = Fix.Max(coil.HeatLevel, Fix.One);
				coil.Remaining = Fix.Zero;
			}
			if (coil.Remaining <= Fix.Zero)
			{
				// Any heat above zero at expiry melts; otherwise the ice thaws.
				End(coil, coil.HeatLevel > Fix.Zero
					? IceBlock.EndEffect.Melted
					: IceBlock.EndEffect.Thaw);
				coils.RemoveAt(i);
				continue;
			}

			UpdateBridge(coil);
			SlowTouchers(coil);
			if (coil.Visual != null)
			{
				coil.Visual.Remaining01 = Mathf.Clamp01((float)(coil.Remaining / coil.Duration));
				// Heat is halved, so the visual saturates at a heat level of 2.
				coil.Visual.Heat = Mathf.Clamp01((float)coil.HeatLevel / 2f);
				coil.Visual.Set(coil.Parent, coil.Child, parentAlive ? lineRef(coil.Parent) : null);
			}
		}
		// Rebuilt after the loop so removed coils drop out of the inert set.
		RefreshInert();
	}

	private static Vec2 Center(Coil c)
	{
		// Midpoint of both hitboxes, else the surviving one, else the origin.
		var p = c.Parent != null && !c.Parent.IsDestroyed ? hitboxRef(c.Parent) : null;
		var ch = c.Child != null && !c.Child.IsDestroyed ? hitboxRef(c.Child) : null;
		if (p != null && ch != null)
			return (p.position + ch.position) * (Fix)0.5;
		if (p != null)
			return p.position;
		return ch != null ? ch.position : Vec2.zero;
	}

	private static void SlowTouchers(Coil c)
	{
		var line = c.Parent != null && !c.Parent.IsDestroyed ? lineRef(c.Parent) : null;
		if (line != null && !line.IsDestroyed && line.gameObject.activeInHierarchy && line.initHasBeenCalled)
		{
			var fix = line.GetComponent<FixTransform>();
			// Padded by 0.15 on each axis so players just beside the bolt also count.
			var e = line.CalcExtents() + new Vec2((Fix)0.15, (Fix)0.15);
			var box = new Box
			{
				center = fix.position + Vec2.ComplexMul(fix.right, fix.offset),
				right = fix.right * e.x,
				up = fix.up * e.y,
				inverseExtents = new Vec2(Fix.One / e.x, Fix.One / e.y),
				layer = line.gameObject.layer,
			};
			var parents = buffer;
			int count = DetPhysics.Get().CollideBox(box, ref parents, playerMask);
			for (int i = 0; i < count; i++)
				SlowToucher(parents[i]);
		}

		TouchNode(c.Parent);
		TouchNode(c.Child);
	}

	private static void TouchNode(SimpleSparkNode node)
	{
		if (node == null || node.IsDestroyed)
			return;
		var hitbox = hitboxRef(node);
		if (hitbox == null || !hitbox.initHasBeenCalled)
			return;
		var parents = buffer;
		// The node hitbox radius is widened by the same 0.15 margin as the line box.
		int count = DetPhysics.Get().CircleCastAll(hitbox.position, hitbox.radius + (Fix)0.15,
			playerMask, ref parents);
		for (int i = 0; i < count; i++)
			SlowToucher(parents[i]);
	}

	private static void SlowToucher(PhysicsParent pp)
	{
		var fix = pp.fixTrans;
		// Players that are themselves frozen are not slowed.
		if (fix == null || fix.IsDestroyed || FreezeManager.IsFrozen(fix.gameObject))
			return;
		var p = fix.GetComponent<PlayerPhysics>();
		// A false Add means this player was already handled this tick.
		if (p == null || !touching.Add(p))
			return;
		if (!p.IsGrounded())
		{
			var body = fix.GetComponent<PlayerBody>();
			// Only airborne players are slowed, and the factor compounds each tick, e.g. factor f
			// over n ticks leaves f to the power n.
			if (body != null)
				body.selfImposedVelocity *= FreezeTuning.TeslaAirSlowPerTick;
		}
	}

	private static void End(Coil c, IceBlock.EndEffect effect)
	{
		// Removes the platform and the skips before finishing the visual, so paused parts animate
		// again.
		RemoveBridge(c);
		foreach (var mb in c.Paused)
			FreezeManager.RemoveSkip(mb);
		c.Paused.Clear();
		c.Visual?.Finish(effect);
		if (effect != IceBlock.EndEffect.None)
			IceSounds.Play(effect == IceBlock.EndEffect.Melted
				? IceSounds.Kind.Melt
				: IceSounds.Kind.Shatter, 1f);
	}

	public static void ResetAll()
	{
		// Only the collections are cleared; End is not called, so no skips or platforms are undone
		// here.
		coils.Clear();
		inertIds.Clear();
		touching.Clear();
	}
}
