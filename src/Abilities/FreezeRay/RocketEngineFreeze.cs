using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using MiraVia.Core;

namespace MiraVia.Abilities.FreezeRay;

// Extinguishing shared between the beam and any other hit.
internal static class RocketEngineFreeze
{
    private static readonly AccessTools.FieldRef<RocketEngine, bool> isEngineOnRef =
        AccessTools.FieldRefAccess<RocketEngine, bool>("isEngineOn");
    private static readonly AccessTools.FieldRef<RocketEngine, bool> inStoppingAnimationRef =
        AccessTools.FieldRefAccess<RocketEngine, bool>("inStoppingAnimation");
    private static readonly AccessTools.FieldRef<RocketEngine, SpriteAnimator> childAnimationRef =
        AccessTools.FieldRefAccess<RocketEngine, SpriteAnimator>("childAnimation");
    private static readonly AccessTools.FieldRef<RocketEngine, ParticleSystem> particleSmokeRef =
        AccessTools.FieldRefAccess<RocketEngine, ParticleSystem>("particleSmoke");
    private static readonly System.Action<RocketEngine> turnOff =
        AccessTools.MethodDelegate<System.Action<RocketEngine>>(AccessTools.Method(typeof(RocketEngine), "TurnOff"));

    // Returns true when the hit actually put an engine out.
    public static bool TryExtinguish(GameObject target, Vec2 hitPos)
    {
        var engine = target.GetComponent<RocketEngine>();
        // The engine may sit on the hit object or on one of its parents.
        if (engine == null) engine = target.GetComponentInParent<RocketEngine>();
        if (engine != null) return Extinguish(engine);
        // Without an engine on it or above it, only a wall hit searches its children for engines.
        if (target.layer != GameLayers.Wall) return false;

        // Only engines close to where the ray actually hit.
        bool any = false;
        var reachSq = FreezeTuning.EngineExtinguishRadius * FreezeTuning.EngineExtinguishRadius;
        var engines = target.GetComponentsInChildren<RocketEngine>();
        for (int i = 0; i < engines.Length; i++)
        {
            var fix = engines[i].GetComponent<FixTransform>();
            if (fix == null || Vec2.SqrMagnitude(fix.position - hitPos) > reachSq) continue;
            // |= does not short-circuit, so every engine in reach is put out even after the first
            // success.
            any |= Extinguish(engines[i]);
        }
        return any;
    }

    private static bool Extinguish(RocketEngine engine)
    {
        if (engine.IsDestroyed) return false;
        if (inStoppingAnimationRef(engine)) return false;      // already going out from something else
        var anim = childAnimationRef(engine);
        // Both are needed to play the end frames; without them nothing is changed.
        if (anim == null || engine.FireData == null) return false;

        isEngineOnRef(engine) = false;
        inStoppingAnimationRef(engine) = true;   // stops the idle frames being rolled over the glaze
        anim.enabled = true;
        // Plays the engine's own "end" frames and calls TurnOff at the last one.
        anim.beginAnimThenDoAction(engine.FireData.GetAnimation("end"), () => turnOff(engine));

        var smoke = particleSmokeRef(engine);
        if (smoke != null) smoke.Stop();
        Sfx.Play("endEngine");

        // Drawn just above the engine's own sprite so it sits on the engine.
        SpriteRenderer anchor = anim.spriteRen;
        int layer = anchor != null ? anchor.sortingLayerID : 0;
        int order = anchor != null ? anchor.sortingOrder + 5 : 100;

        // Keeps the effect size within 0.5–3 whatever the engine's scale.
        float size = Mathf.Clamp(Mathf.Abs(engine.transform.lossyScale.x), 0.5f, 3f);
        IceVisuals.SteamPuff(engine.transform.position, size, layer, order);
        IceVisuals.FreezeBurst(engine.transform.position, Vector2.one * size * 1.5f, layer, order + 1);

        EngineFrost.Add(engine, layer, order);
        return true;
    }
}

// The glaze and icicles around an engine. They grow in over a beat, hold, then melt away.
internal sealed class EngineFrost : MonoBehaviour
{
    /// <summary>
    /// Seconds the frost holds before melting starts; melting then takes MeltSeconds, so about 5 s
    /// in all unless renewed.
    /// </summary>
    private const float Lifetime = 4f;
    private const float MeltSeconds = 1f;

    private Transform engine;
    private readonly List<IceGlaze> glazes = new List<IceGlaze>();
    private readonly List<(Transform t, float goal)> icicles = new List<(Transform, float)>();
    private int layer;
    private int order;
    private float age;
    private float dripTimer;

    public static void Add(RocketEngine engine, int layer, int order)
    {
        var existing = engine.GetComponentInChildren<EngineFrost>();
        if (existing != null) { existing.age = 0f; return; }   // frozen again, renew

        var root = new GameObject("MitarelMod_EngineFrost");
        // Local position stays at zero, so the root sits on the engine's origin.
        root.transform.SetParent(engine.transform, false);
        var frost = root.AddComponent<EngineFrost>();
        frost.engine = engine.transform;
        frost.layer = layer;
        frost.order = order;

        // Glaze the engine's own body so you see exactly what froze.
        foreach (var sr in engine.GetComponentsInChildren<SpriteRenderer>())
        {
            // Skips glazes already present, so a glaze is never glazed again, and skips sprites
            // that are hidden or empty.
            if (IceGlaze.IsGlaze(sr) || !sr.enabled || sr.sprite == null) continue;
            frost.glazes.Add(IceGlaze.Add(sr, 0.45f));
        }

        // Three icicles, middle one longest. They grow on the engine (child of it) so they
        // follow it around if it's moving.
        for (int i = -1; i <= 1; i++)
        {
            var go = new GameObject("Icicle");
            go.transform.SetParent(root.transform, false);
            // Icicles sit at x = -0.22, 0 and 0.22 below the engine; they start at zero scale and
            // grow in LateUpdate.
            go.transform.localPosition = new Vector3(i * 0.22f, -0.35f, 0f);
            go.transform.localScale = Vector3.zero;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = IceArt.Icicle;
            sr.sortingLayerID = layer;
            sr.sortingOrder = order + 1;
            frost.icicles.Add((go.transform, i == 0 ? 0.55f : 0.38f));
        }
    }

    private void LateUpdate()
    {
        // The engine went away underneath us (rocket destroyed mid-melt). Go with it.
        if (engine == null) { Destroy(gameObject); return; }

        age += Time.deltaTime;
        // Icicles grow in over 0.25 s. At age 4.5, melt is 0.5, so the middle icicle is at 0.275.
        float grow = Mathf.Clamp01(age / 0.25f);
        float melt = Mathf.Clamp01((age - Lifetime) / MeltSeconds);

        foreach (var (t, goal) in icicles)
        {
            float s = goal * grow * (1f - melt);
            t.localScale = new Vector3(s, s, 1f);
        }
        foreach (var g in glazes)
            if (g != null) g.Alpha = 0.45f * (1f - melt);

        if (melt > 0f)
        {
            dripTimer -= Time.deltaTime;
            if (dripTimer <= 0f)
            {
                dripTimer = 0.08f;
                // Drops fall from the first or last icicle, or from the root if there are none.
                IceVisuals.WaterDrop(icicles.Count > 0 ? icicles[VisualRandom.Range(0f, 1f) < 0.5f ? 0 : icicles.Count - 1].t.position : transform.position, layer, order + 1);
            }
        }

        if (melt >= 1f)
        {
            foreach (var g in glazes) if (g != null) Destroy(g.gameObject);
            Destroy(gameObject);
        }
    }
}
