/*
 * Static slots for the freeze ray's collision masks, a water ring object and two particle prefabs;
 * nothing here assigns them.
 */
namespace MiraVia.Abilities.FreezeRay
{
    internal static class FreezeRayAssets
    {
        public static UnityEngine.LayerMask CollisionMask;
        public static UnityEngine.LayerMask CollisionMaskNoWater;
        public static UnityEngine.GameObject WaterRing;
        public static UnityEngine.ParticleSystem RayParticlePrefab;
        public static UnityEngine.ParticleSystem RayHitParticlePrefab;
    }
}
