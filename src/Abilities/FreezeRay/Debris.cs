/*
 * Drives a short-lived cosmetic sprite purely from the per-frame loop. Spawn creates the
 * GameObject and SpriteRenderer and records the base color and scale; the caller then sets the
 * public tuning fields. Each Update advances the age, moves the shard once HangTime has passed,
 * picks one scaling mode, optionally smears it along its velocity, and fades its alpha. It also
 * tests for crossing a landing height and destroys itself on landing or at MaxLife.
 */
using System;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay;

// Flying shard. Cosmetic only: it moves on the frame loop and asks nothing of the simulation.
internal sealed class Debris : MonoBehaviour
{
    public Vector2 Velocity;
    public float Gravity;
    public float Spin;
    public float Growth;
    public float GrowX;
    public float Drag;
    public float MaxLife = 0.5f;
    public float FadeStart;
    public float FadeIn;
    public float PopIn;
    public float HangTime;
    public bool Pulse;
    public bool Stretch;
    public Func<Vector3, bool> OnLand;
    /// <summary>
    /// NaN turns the landing test off; any real value arms it for the first frame the shard is
    /// falling at or below that height.
    /// </summary>
    public float SplashY = float.NaN;

    private float life;
    private SpriteRenderer ren;
    private Color baseColor;
    private Vector3 baseScale;

    public static Debris Spawn(Sprite sprite, Vector3 position, float scale, Color color, int sortingLayerId, int sortingOrder)
    {
        GameObject go = new("MitarelMod_Debris");
        go.transform.position = new Vector3(position.x, position.y, 0f);
        go.transform.localScale = new Vector3(scale, scale, 1f);
        Debris d = go.AddComponent<Debris>();
        d.ren = go.AddComponent<SpriteRenderer>();
        d.ren.sprite = sprite;
        d.ren.color = color;
        d.ren.sortingLayerID = sortingLayerId;
        d.ren.sortingOrder = sortingOrder;
        d.baseColor = color;
        // Pulse, pop-in and stretch all scale from this captured value, so they never compound on
        // each other.
        d.baseScale = go.transform.localScale;
        return d;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        life += dt;
        if (life >= HangTime)
        {
            Velocity.y -= Gravity * dt;
            if (Drag > 0f) Velocity *= Mathf.Max(0f, 1f - Drag * dt);   // glides to a stop, then falls
            transform.position += (Vector3)(Velocity * dt);
        }
        if (Spin != 0f) transform.Rotate(0f, 0f, Spin * dt);
        // Normalized age from 0 to 1 that drives both pulse and fade.
        float t = Mathf.Clamp01(life / MaxLife);
        if (Pulse)
        {
            transform.localScale = baseScale * Mathf.Sin(Mathf.PI * t);                // 0 → peak → 0
        }
        else if (PopIn > 0f && life < PopIn)
        {
            transform.localScale = baseScale * EaseOutBack(Mathf.Clamp01(life / PopIn));   // pops into shape
        }
        else
        {
            // On the first frame after pop-in ends, this snaps back to the exact base scale,
            // because the eased value from the previous frame is not exactly 1; Growth then
            // compounds per frame from there.
            if (PopIn > 0f && life - dt < PopIn) transform.localScale = baseScale;
            if (Growth != 0f) transform.localScale *= 1f + Growth * dt;
            if (GrowX != 0f)
            {
                Vector3 s = transform.localScale;
                s.x *= 1f + GrowX * dt;
                transform.localScale = s;
            }
        }
        if (Stretch && life >= HangTime)
        {
            // Motion-blur smear along the travel direction.
            float speed = Velocity.magnitude;
            if (speed > 0.3f)
            {
                float stretch = Mathf.Min(speed * 0.05f, 1.6f);     // up to +160% along the path
                // Stretch overwrites the scale set above, so the pop-in factor is applied again
                // here.
                float popScale = PopIn > 0f && life < PopIn ? EaseOutBack(Mathf.Clamp01(life / PopIn)) : 1f;
                transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(Velocity.y, Velocity.x) * Mathf.Rad2Deg);
                transform.localScale = new Vector3(baseScale.x * (1f + stretch) * popScale, baseScale.y * (1f - stretch * 0.22f) * popScale, 1f);
            }
        }
        // With FadeStart 0.6 and t 0.8, alpha = 1 − 0.2/0.4 = 0.5; the Max guards against dividing
        // by zero when FadeStart is 1.
        float alpha = t <= FadeStart ? 1f : 1f - (t - FadeStart) / Mathf.Max(0.0001f, 1f - FadeStart);
        if (FadeIn > 0f) alpha *= Mathf.Clamp01(life / FadeIn);
        Color c = baseColor;
        c.a *= Mathf.Clamp01(alpha);
        ren.color = c;

        // Top of a frost coat / the surface — wherever this debris rides.
        if (!float.IsNaN(SplashY) && transform.position.y <= SplashY && Velocity.y < 0f)
        {
            if (OnLand != null)
            {
                // Returns true when the landing is consumed; otherwise the debris falls on.
                if (OnLand(new Vector3(transform.position.x, SplashY, 0f))) { Destroy(gameObject); return; }
                // Clearing the height stops the callback firing again every frame while the shard
                // stays below it.
                SplashY = float.NaN;
            }
            else { IceVisuals.Splash(new Vector3(transform.position.x, SplashY, 0f), ren.sortingLayerID, ren.sortingOrder); Destroy(gameObject); return; }
        }

        // This comes after the landing check, so a shard that lands on its final frame still
        // splashes.
        if (life >= MaxLife) Destroy(gameObject);
    }

    private static float EaseOutBack(float t)
    {
        const float c1 = 1.70158f;
        const float c3 = c1 + 1f;
        float k = t - 1f;
        // Back-ease: gives 0 at t=0 and 1 at t=1, overshooting above 1 in between.
        return 1f + c3 * k * k * k + c1 * k * k;
    }
}
