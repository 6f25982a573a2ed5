// Stand-in for what Bopl Battle's scenes and asset lists hold (ability prefabs and lists, platforms, the
// level load and the game loop's beat), for the start and the tests. Not the game's code.
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class StandInScene
{
    public static readonly Fix Dt = Fix.One / (Fix)60;
    static NamedSpriteList main, demo;

    /// <summary>The game's ability lists (a demo one too) and its SteamManager, made once as assets are.</summary>
    public static NamedSpriteList AbilityLists()
    {
        if (main != null) return main;
        main = ScriptableObject.CreateInstance<NamedSpriteList>();
        main.name = "AbilityIcons";
        demo = ScriptableObject.CreateInstance<NamedSpriteList>();
        demo.name = "AbilityIcons demo";
        foreach (var list in new[] { main, demo })
        {
            list.sprites.Add(Entry("Dash", new GameObject("Dash")));
            list.sprites.Add(Entry("Grow", Gun<ShootScaleChange>("Grow", g =>
            {
                g.collisionMask = LayerMask.GetMask("wall", "Player", "Projectile", "Water", "RigidBodyAffector", "Explosion", "orb");
                g.collisionMaskNoWater = LayerMask.GetMask("wall", "Player", "Projectile", "RigidBodyAffector", "Explosion", "orb");
                g.RaycastParticlePrefab = Particle("RayParticle", new Color(1f, 0.5f, 0.1f));
                g.rayHitParticle = Particle("RayHitParticle", new Color(1f, 0.8f, 0.2f));
                g.WaterRing = Prefab("WaterRing");
            })));
            list.sprites.Add(Entry("Duplicator", Duplicator()));
        }
        var steam = new GameObject("SteamManager");
        Object.DontDestroyOnLoad(steam);
        steam.AddComponent<SteamManager>().abilityIcons = main;
        return main;
    }

    static NamedSprite Entry(string name, GameObject prefab)
    {
        var icon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.4375f), 50f);
        return new NamedSprite(name, icon, prefab, true);
    }

    static Transform assets;

    // A prefab is an asset, out of the scene: active itself, under an inactive holder, so its clones are active.
    static GameObject Prefab(string name)
    {
        if (assets == null)
        {
            assets = new GameObject("Assets").transform;
            assets.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(assets);
        }
        var go = new GameObject(name);
        go.transform.SetParent(assets, false);
        return go;
    }

    static GameObject Gun<T>(string name, System.Action<T> set) where T : Component
    {
        var go = Prefab(name);
        set(go.AddComponent<T>());
        return go;
    }

    static ParticleSystem Particle(string name, Color color)
    {
        var ps = Prefab(name).AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startColor = new ParticleSystem.MinMaxGradient(color);
        var mat = new Material(Shader.Find("Particles/Standard Unlit"));
        mat.SetColor("_Color", color);
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        return ps;
    }

    /// <summary>A player picks an ability: its prefab from the list is instantiated at the player, and its gun fires.</summary>
    public static IGun Equip(GameObject player, string ability)
    {
        var list = AbilityLists();
        var prefab = list.sprites[list.IndexOf(ability)].associatedGameObject;
        var go = Object.Instantiate(prefab);
        go.SetActive(true);
        go.transform.position = player.transform.position;
        return go.GetComponent<IGun>();
    }

    public static void Fire(IGun gun, GameObject player, Vec2 direction)
    {
        bool hasFired = false;
        var from = player.GetComponent<FixTransform>().position + Vec2.NormalizedSafe(direction) * (Fix)0.8;
        gun.Shoot(from, direction, ref hasFired, player.GetComponent<PlayerCollision>().GetPlayerId(), false);
    }

    /// <summary>A platform on the wall layer.</summary>
    public static StickyRoundedRectangle Platform(Vec2 position, Vec2 halfExtents)
    {
        var go = new GameObject("Platform");
        go.layer = LayerMask.NameToLayer("wall");
        go.AddComponent<FixTransform>().position = position;
        var rr = go.AddComponent<DPhysicsRoundedRect>();
        rr.extents = halfExtents;
        rr.inverseMass = Fix.Zero;
        return go.AddComponent<StickyRoundedRectangle>();
    }

    /// <summary>A level load: the game's hook, then the new scene.</summary>
    public static void LoadLevel()
    {
        Updater.PreLevelLoad();
        SceneManager.LoadSceneStandIn("Level");
    }

    /// <summary>One simulation step and one frame.</summary>
    public static void Tick(int steps = 1)
    {
        for (int i = 0; i < steps; i++)
        {
            Updater.TickSimulation(Dt);
            PlayerLoopStandIn.Step((float)Dt);
        }
    }
}
