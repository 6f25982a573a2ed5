using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Oyunun hazir prefablarini bulup yeniden kullanmak icin.
    /// </summary>
    internal static class GamePrefabs
    {
        /// <summary>
        /// ShootDuplicator yeteneginin kullandigi Boulder prefabi.
        /// </summary>
        private static Boulder boulder;
        public static Boulder Boulder { get { Find(); return boulder; } }

        /// <summary>
        /// Prefab, Steam'in yetenek ikonlari listesindeki nesnelerden okunur.
        /// Liste henuz bos ise bir sonraki eriste tekrar denenir.
        /// </summary>
        private static void Find()
        {
            // The prefab is cached once found. Until then, every read of Boulder scans the icon
            // list again, and Boulder stays null, so callers must handle null.
            if (boulder != null) return;

            NamedSpriteList ikonlar = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (ikonlar == null || ikonlar.sprites == null) return;

            foreach (NamedSprite sprite in ikonlar.sprites)
            {
                GameObject abilityObject = sprite.associatedGameObject;
                if (abilityObject == null) continue;
                ShootDuplicator duplicator = abilityObject.GetComponent<ShootDuplicator>();
                // There is no break, so when several abilities carry a ShootDuplicator with a
                // prefab, the last one in list order wins.
                if (duplicator != null && duplicator.boulderPrefab != null) boulder = duplicator.boulderPrefab;
            }
        }
    }
}
