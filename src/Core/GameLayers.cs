/*
 * Caches the game's layer indices, looked up by name once through Init, and turns an index back
 * into its name for display.
 */
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>Oyunun katman numaraları (LayerMask.NameToLayer ile okunur).</summary>
    internal static class GameLayers
    {
        public static void Init()
        {
            // The fields read 0 until Init runs; later calls return early.
            if (initialized) return;
            Player = LayerMask.NameToLayer("Player");
            Water = LayerMask.NameToLayer("Water");
            Wall = LayerMask.NameToLayer("wall");
            Projectile = LayerMask.NameToLayer("Projectile");
            Explosion = LayerMask.NameToLayer("Explosion");
            LethalTerrain = LayerMask.NameToLayer("LethalTerrain");
            Orb = LayerMask.NameToLayer("orb");
            RigidBodyAffector = LayerMask.NameToLayer("RigidBodyAffector");
            initialized = true;
        }
        private static bool initialized;

        /// <summary>
        /// NameToLayer gives -1 for an unknown layer name, which prints as "?" instead of being
        /// passed to LayerToName.
        /// </summary>
        public static string Name(int layer) => layer < 0 ? "?" : LayerMask.LayerToName(layer);

        public static int Player;
        public static int Water;
        public static int Wall;
        public static int Projectile;
        public static int Explosion;
        public static int LethalTerrain;
        public static int Orb;
        public static int RigidBodyAffector;
    }
}
