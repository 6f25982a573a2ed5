// Stand-in for Bopl Battle's Assembly-CSharp: FixTransform, the physics colliders and BoplBody. Not the game's code.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public partial class FixTransform
{
    Vec2 pos;
    Fix rot;
    public Vec2 offset;
    public Fix Scale = Fix.One;
    public Vec2 position
    {
        get => pos;
        set { pos = value; transform.position = new Vector3((float)value.x, (float)value.y, transform.position.z); }
    }
    public Fix rotation
    {
        get => rot;
        set { rot = value; transform.rotation = Quaternion.Euler(0f, 0f, (float)value * Mathf.Rad2Deg); }
    }
    public Vec2 right => new Vec2(rotation);
    public Vec2 up => Vec2.MulByI(right);
    public bool IsDestroyed => this == null;

    public static T InstantiateFixed<T>(T prefab, Vec2 position) where T : Component
    {
        var go = (GameObject)Object.Instantiate(prefab.gameObject);
        var ft = go.GetComponent<FixTransform>();
        if (ft != null) ft.position = position;
        go.SetActive(true); // a parked (inactive) prefab's copy is put into the level
        return go.GetComponent<T>();
    }
}

/// <summary>Stand-in base of the three collider kinds: the body lives in DetPhysics once initialised.</summary>
public abstract class DPhysicsCollider : MonoBehaviour, IPhysicsCollider
{
    internal bool initHasBeenCalledField;
    /// <summary>Body values used before init (and copied into DetPhysics at init).</summary>
    public PhysicsBody startBody = new PhysicsBody { inverseMass = Fix.One, inverseMomentOfInertia = Fix.One, gravityScale = Fix.One };
    FixTransform ft;

    public abstract Shape shape { get; }
    public bool initHasBeenCalled => initHasBeenCalledField;
    public bool IsDestroyed => this == null;
    internal int Id => gameObject.GetInstanceID();
    internal FixTransform FixTrans => ft != null ? ft : ft = GetComponent<FixTransform>() != null ? GetComponent<FixTransform>() : gameObject.AddComponent<FixTransform>();
    internal bool Live => this != null && enabled && gameObject.activeInHierarchy;
    PhysicsBodyList List => DetPhysics.Get().ListOf(shape);

    ref PhysicsBody Body
    {
        get
        {
            var list = List;
            if (initHasBeenCalledField && list.ContainsParent(Id)) return ref list.physicsBodies[list.ColliderIndex(Id)];
            return ref startBody;
        }
    }

    protected virtual void Awake() { initHasBeenCalledField = false; ManualInit(); }
    protected virtual void OnDestroy() { if (initHasBeenCalledField) List.Remove(this); initHasBeenCalledField = false; }

    public void ManualInit()
    {
        if (initHasBeenCalledField && List.ContainsParent(Id)) return;
        var b = startBody;
        b.position = position;
        List.Add(this, b);
        initHasBeenCalledField = true;
    }

    public int Layer() => gameObject.layer;
    public PhysicsParent GetPhysicsParent() => new PhysicsParent { fixTrans = FixTrans, instanceId = Id, monobehaviourCollider = this };
    public PhysicsBody GetBody() => Body;
    public bool IsComposite() => !(Body.compositeParent is null);

    public Vec2 position
    {
        get { var t = FixTrans; return t.position + Vec2.ComplexMul(t.right, t.offset); }
        set { var t = FixTrans; t.position = value - Vec2.ComplexMul(t.right, t.offset); Body.position = value; }
    }
    public Fix rotation { get => FixTrans.rotation; set { FixTrans.rotation = value; Body.rotation = value; } }
    public Vec2 velocity { get => Body.velocity; set { Body.velocity = value; startBody.velocity = value; } }
    public Fix angularVelocity { get => Body.angularVelocity; set => Body.angularVelocity = value; }
    public Fix inverseMass { get => Body.inverseMass; set { Body.inverseMass = value; startBody.inverseMass = value; } }
    public Fix inverseMomentOfInertia { get => Body.inverseMomentOfInertia; set { Body.inverseMomentOfInertia = value; startBody.inverseMomentOfInertia = value; } }
    /// <summary>Stand-in: the body's gravity scale (set before or after init).</summary>
    public Fix gravityScale { get => Body.gravityScale; set { Body.gravityScale = value; startBody.gravityScale = value; } }
    public virtual Fix Scale { get => FixTrans.Scale; set => FixTrans.Scale = value; }

    internal abstract Geo Geo { get; }
    internal Geo MakeGeo(Vec2 ext, Fix r) => new Geo { center = position, axis = FixTrans.right, ext = ext * Scale, radius = r * Scale };
}

public partial class DPhysicsCircle : DPhysicsCollider
{
    public Fix radius = (Fix)0.5;
    public override Shape shape => Shape.Circle;
    internal override Geo Geo => MakeGeo(Vec2.zero, radius);
}

public partial class DPhysicsBox : DPhysicsCollider
{
    /// <summary>Half extents before scale.</summary>
    public Vec2 extents = new Vec2((Fix)0.5, (Fix)0.5);
    public override Shape shape => Shape.Box;
    public Vec2 CalcExtents() => extents * Scale;
    public void SetExtents(Vec2 ext) => extents = ext;
    internal override Geo Geo => MakeGeo(extents, Fix.Zero);
}

public partial class DPhysicsRoundedRect : DPhysicsCollider
{
    /// <summary>Inner half extents (without the corner radius) and corner radius.</summary>
    public Vec2 extents = new Vec2(Fix.One, (Fix)0.5);
    public Fix radius = (Fix)0.25;
    public override Shape shape => Shape.Rounded;
    public Vec2 CalcExtents() => extents * Scale;
    public void SetExtents(Vec2 ext) => extents = ext;
    internal override Geo Geo => MakeGeo(extents, radius);
    public DPhysicsRoundedRect() { startBody.gravityScale = Fix.Zero; }
}

public partial class BoplBody
{
    IPhysicsCollider Col => GetComponent<IPhysicsCollider>();
    public Vec2 velocity
    {
        get { var c = Col; return c != null ? c.velocity : Vec2.zero; }
        set { var c = Col; if (c != null) c.velocity = value; }
    }
    public Vec2 position => GetComponent<FixTransform>().position;
}
