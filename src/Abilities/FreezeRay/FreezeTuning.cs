/*
 * Central table of the freeze effects' numbers. All of them are static readonly Fix values cast
 * from int or double literals and grouped by what they act on: players, objects, heat sources, ice
 * platforms, ice on water, icicles, snow cloud, tesla and beams. Nothing here changes them after
 * start, so retuning means editing one value. Each per-level array has exactly four entries, one
 * for each ice level 0 to 3, so a new level needs an entry in every array.
 */
using BoplFixedMath;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Dondurma ayarlari: sureler saniye, "PerTick" olanlar her adimda carpan,
    /// diziler buz seviyesine (0..3) gore.
    /// </summary>
    internal static class FreezeTuning
    {
        // --- Oyuncu ---
        public static readonly Fix PlayerFreezeTime = (Fix)3;
        /// <summary>
        /// RockFreezeTime equals PlayerFreezeTime at 3 seconds, and BriefFreezeTime is shorter at
        /// 1.2 seconds.
        /// </summary>
        public static readonly Fix RockFreezeTime = (Fix)3;
        public static readonly Fix BriefFreezeTime = (Fix)1.2;
        public static readonly Fix BeamFrozenTime = (Fix)3;
        // Bitince isin asiri yuklenir.
        public static readonly Fix BeamMeltTime = (Fix)2.5;
        // Her ziplama basisi sureyi kisaltir, her basis bir oncekinden fazla.
        public static readonly Fix MashFirstStep = (Fix)0.15;
        public static readonly Fix MashGrowth = (Fix)1.1;
        // Buz kirilinca oyuncunun dokunulmazlik suresi.
        public static readonly Fix BreakGraceTime = (Fix)1;
        // Yuruyen oyuncunun adiminin donuk oyuncuya gecen payi.
        public static readonly Fix FrozenPlayerPushFactor = (Fix)0.8;

        // --- Cisimler ---
        public static readonly Fix ObjectFreezeTime = (Fix)4;
        public static readonly Fix BlackHoleFreezeTime = (Fix)5;
        public static readonly Fix SlideDragPerTick = (Fix)0.05;
        public static readonly Fix PushSpeedFactor = (Fix)1.2;
        public static readonly Fix PushMinSpeed = (Fix)3;
        public static readonly Fix TrampolineSpeed = (Fix)30;
        public static readonly Fix EngineExtinguishRadius = (Fix)2;

        // --- Isi: guc 1 iken buz bir saniyede erir ---
        public static readonly Fix BeamHeatMargin = (Fix)0.5;
        /// <summary>
        /// Under the heading's rule of one second at power 1, the other powers here are fractions
        /// of that rate: 0.4 for rockets, 0.5 for missiles and 0.7 for meteors.
        /// </summary>
        public static readonly Fix BeamHeatPower = (Fix)1;
        public static readonly Fix RocketHeatRadius = (Fix)2;
        public static readonly Fix RocketHeatPower = (Fix)0.4;
        public static readonly Fix MissileHeatRadius = (Fix)1.5;
        public static readonly Fix MissileHeatPower = (Fix)0.5;
        public static readonly Fix MeteorHeatRadius = (Fix)2;
        public static readonly Fix MeteorHeatPower = (Fix)0.7;
        public static readonly Fix ExplosionHeatMargin = (Fix)0.5;

        // --- Platformlar, seviye 0..3 ---
        public static readonly Fix IcePlatformTime = (Fix)8;
        // Ters kutle carpani: kalin buz daha agir.
        public static readonly Fix[] PlatformMass = { (Fix)1, (Fix)0.6, (Fix)0.4, (Fix)0.25 };
        // Zemin animasyonu hizi: kalin buz daha yavas.
        public static readonly Fix[] PlatformMotion = { (Fix)1, (Fix)0.7, (Fix)0.45, (Fix)0.2 };
        /// <summary>
        /// The level 0 entries are 1 in every array except SlipKeep, whose level 0 entry is 0. From
        /// level 1 upward SlipKeep rises to 0.985, while the other arrays fall to between 0.2 and
        /// 0.3.
        /// </summary>
        public static readonly Fix[] SlipKeep = { (Fix)0, (Fix)0.9, (Fix)0.95, (Fix)0.985 };
        public static readonly Fix[] SlipAccel = { (Fix)1, (Fix)0.8, (Fix)0.5, (Fix)0.3 };
        public static readonly Fix[] DrillSpeed = { (Fix)1, (Fix)0.7, (Fix)0.5, (Fix)0.3 };
        public static readonly Fix IceMapCollapseTime = (Fix)1.5;
        public static readonly Fix IceMapShake = (Fix)0.3;
        public static readonly Fix IceRegrowTime = (Fix)6;
        public static readonly Fix IceRegrowRetry = (Fix)0.5;

        // --- Su ustu buz ---
        public static readonly Fix IceSurfaceTime = (Fix)8;
        /// <summary>
        /// These are half sizes, so the ice on water spans 4 units across and 0.7 units high.
        /// </summary>
        public static readonly Fix IceSurfaceHalfWidth = (Fix)2;
        public static readonly Fix IceSurfaceHalfHeight = (Fix)0.35;
        public static readonly Fix IceSurfaceTop = (Fix)0.25;

        // --- Buz sarkitlari ---
        public static readonly Fix IcicleMassFactor = (Fix)0.6;
        public static readonly Fix IcicleDetachSpeed = (Fix)3;
        public static readonly Fix IcicleGravity = (Fix)25;
        public static readonly Fix IcicleTurnSpeed = (Fix)6;
        public static readonly Fix IcicleIgnoreHomeTime = (Fix)0.3;
        public static readonly Fix IcicleBreakRadius = (Fix)1.5;

        // --- Kar bulutu ---
        public static readonly Fix SnowCloudTime = (Fix)6;
        public static readonly Fix SnowMeltHeat = (Fix)0.3;
        /// <summary>
        /// As a per-tick multiplier, 0.9 leaves 0.9 of a speed after one step and about 0.59 after
        /// five steps.
        /// </summary>
        public static readonly Fix SnowSlowPerTick = (Fix)0.9;

        // --- Tesla ---
        public static readonly Fix TeslaFreezeTime = (Fix)4;
        public static readonly Fix TeslaBridgeHalfHeight = (Fix)0.3;
        public static readonly Fix TeslaBridgeKeep = (Fix)0.98;
        public static readonly Fix TeslaBridgeAccel = (Fix)0.3;
        public static readonly Fix TeslaSlowSpeed = (Fix)0.6;
        /// <summary>
        /// After ten steps at 0.92 per tick, about 0.43 of the value is left.
        /// </summary>
        public static readonly Fix TeslaAirSlowPerTick = (Fix)0.92;

        // --- Isinlar ---
        public static readonly Fix OverchargeTime = (Fix)1.5;
        public static readonly Fix OverchargeStartScale = (Fix)1;
        public static readonly Fix OverchargeEndScale = (Fix)2.5;
        /// <summary>
        /// The frozen beam's half size is kept between 0.25 and 1, so its full length runs from 0.5
        /// to 2. Its thickness is 0.5.
        /// </summary>
        public static readonly Fix FrozenBeamMinHalf = (Fix)0.25;
        public static readonly Fix FrozenBeamMaxHalf = (Fix)1;
        public static readonly Fix FrozenBeamThickness = (Fix)0.5;
    }
}
