/*
 * Builds a ray ability out of the game's scale-change ray. Register gives AbilityRegistry a
 * CustomAbility whose IsTemplate picks the game ability that carries ShootScaleChange. Setup then
 * runs on the copied prefab: it moves that component's collision masks, water ring and recoloured
 * particle copies into FreezeRayAssets, and swaps the component for FreezeGun. Every
 * FreezeGun.Shoot reads those shared FreezeRayAssets fields, so it depends on Setup having filled
 * them.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay.Combos;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Dondurma isini yetenegi: oyunun buyutme/kucultme isini kopyalanir,
    /// silahi dondurma silahiyla degistirilir.
    /// </summary>
    internal static class FreezeRayAbility
    {
        public const string Name = "Freeze Ray";

        public static void Register()
        {
            IceArt.Warmup();
            // IsTemplate matches on ShootScaleChange, and Setup reads that component with no null
            // check, so the two must stay in agreement.
            AbilityRegistry.Add(new CustomAbility
            {
                Name = Name,
                IconFile = "FreezeRay.png",
                IsTemplate = ns => ns.associatedGameObject.GetComponent<ShootScaleChange>() != null,
                PlaceholderColor = new Color(0.55f, 0.85f, 1f, 1f),
                Translations = new Dictionary<Language, string>
                {
                    { Language.EN, "Freeze Ray" },
                    { Language.DE, "Gefrierstrahl" },
                    { Language.ES, "Rayo congelante" },
                    { Language.FR, "Rayon gelant" },
                    { Language.IT, "Raggio congelante" },
                    { Language.JP, "フリーズレイ" },
                    { Language.KO, "냉동 광선" },
                    { Language.PL, "Promień zamrażający" },
                    { Language.PTBR, "Raio congelante" },
                    { Language.RU, "Замораживающий луч" },
                    { Language.TR, "Dondurma Isini" },
                    { Language.ZHCN, "冰冻射线" },
                },
                Setup = Setup,
            });
        }

        // Kopyalanan prefab: sablonun maskeleri, su halkasi ve parcaciklari alinir,
        // parcaciklarin kopyalari buzlanir (sablon kendi rengini korur).
        private static void Setup(GameObject prefab, NamedSprite source)
        {
            // Every value is taken from sc before it is destroyed two steps below.
            ShootScaleChange sc = prefab.GetComponent<ShootScaleChange>();
            FreezeRayAssets.CollisionMask = sc.collisionMask;
            FreezeRayAssets.CollisionMaskNoWater = sc.collisionMaskNoWater;
            FreezeRayAssets.WaterRing = sc.WaterRing;
            FreezeRayAssets.RayParticlePrefab = IcyCopy(sc.RaycastParticlePrefab, prefab.transform.parent);
            FreezeRayAssets.RayHitParticlePrefab = IcyCopy(sc.rayHitParticle, prefab.transform.parent);

            Object.DestroyImmediate(sc);
            prefab.AddComponent<FreezeGun>();
        }

        /// <summary>
        /// A null original gives null, and Spawn later skips null, so nothing is drawn. Otherwise
        /// the copy is made under holder and recoloured, and the template's particle system keeps
        /// its own colours.
        /// </summary>
        private static ParticleSystem IcyCopy(ParticleSystem original, Transform holder)
        {
            if (original == null) return null;
            ParticleSystem copy = Object.Instantiate(original, holder);
            IceRayColors.MakeIcy(copy);
            return copy;
        }
    }

    /// <summary>Dondurma silahi: isin vurdugu seyi dondurur.</summary>
    internal sealed class FreezeGun : MonoBehaviour, IGun
    {
        private static readonly Fix MaxDistance = 100L;

        /// <summary>
        /// The ray stops at the nearest of three things: another player's beam crossing it, a
        /// raycast hit, or MaxDistance. With alreadyHitWater set, the raycast uses the no-water
        /// mask.
        /// </summary>
        public void Shoot(Vec2 firepoint, Vec2 direction, ref bool hasFired, int playerId, bool alreadyHitWater)
        {
            GameLayers.Init();
            // A unit direction makes dist a world length, which Draw uses both for the end point
            // and for the particle stretch.
            direction = Vec2.NormalizedSafe(direction);
            RaycastInformation hit = DetPhysics.Get().RaycastToClosest(firepoint, direction, MaxDistance,
                alreadyHitWater ? FreezeRayAssets.CollisionMaskNoWater : FreezeRayAssets.CollisionMask);
            // Example: a wall hit 4.5 units away gives dist 4.5, so only beams crossing within 4.5
            // units can take the hit.
            Fix dist = hit ? hit.nearDist : MaxDistance;

            // Vurulandan once isini kesen baska birinin isini: o oyuncu donar.
            if (FrozenBeams.FindBeamAlong(firepoint, direction, dist, playerId, out Beam beam, out Fix beamDist))
            {
                Draw(firepoint, direction, beamDist);
                FreezeManager.FreezeTarget(beam.gameObject, false);
            }
            else if (hit)
            {
                Draw(firepoint, direction, dist);
                // A water hit makes ice at the hit point and shows the water ring for 2 seconds.
                // FreezeManager.OnRayHit is not called in this branch.
                if (hit.layer == GameLayers.Water)
                {
                    IceSurfaces.OnWaterHit(hit.nearPos);
                    if (FreezeRayAssets.WaterRing != null)
                        Destroy(Instantiate(FreezeRayAssets.WaterRing, (Vector2)hit.nearPos, Quaternion.identity), 2f);
                }
                else FreezeManager.OnRayHit(hit, playerId);
            }
            else Draw(firepoint, direction, dist);
            hasFired = true;
        }

        // Buzlu isin parcacigi namludan vurulan noktaya kadar uzanir; vurulan noktada parlar.
        private static void Draw(Vec2 from, Vec2 dir, Fix dist)
        {
            // Example: from (0,0), dir (1,0) and dist 4 give end (4,0). The ray particle is
            // centred at (2,0) with rotation 0 degrees and x scale 4, and the hit particle plays
            // at the end even on a miss.
            Vector2 start = (Vector2)from, end = (Vector2)(from + dir * dist);
            Quaternion rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2((float)dir.y, (float)dir.x) * Mathf.Rad2Deg);
            ParticleSystem ray = Spawn(FreezeRayAssets.RayParticlePrefab, (start + end) * 0.5f, rotation);
            if (ray != null) ray.transform.localScale = new Vector3((float)dist, 1f, 1f);
            Spawn(FreezeRayAssets.RayHitParticlePrefab, end, rotation);
        }

        /// <summary>
        /// A null prefab returns null. Otherwise the instance plays at once and its GameObject is
        /// destroyed after 2 seconds.
        /// </summary>
        private static ParticleSystem Spawn(ParticleSystem prefab, Vector2 at, Quaternion rotation)
        {
            if (prefab == null) return null;
            ParticleSystem ps = Instantiate(prefab, at, rotation);
            ps.Play();
            Destroy(ps.gameObject, 2f);
            return ps;
        }
    }
}
