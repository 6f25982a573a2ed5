using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Overcharge logic for beams. Instead of stopping, the beam keeps firing for
    /// <see cref="FreezeTuning.OverchargeTime"/> seconds and grows wider over that time.
    /// </summary>
    internal static class BeamOvercharge
    {
        /// <summary>
        /// One overcharging beam with the player and button that fired it; Time counts seconds
        /// since the last Start and only Tick advances it.
        /// </summary>
        private sealed class Charge
        {
            public Beam Beam;
            public int PlayerId;
            public int ButtonIndex;
            public Fix Time;
        }

        // Reach directly into the private state kept on the object instead of giving the game some extra entry point.
        private static readonly AccessTools.FieldRef<Beam, BeamState> stateRef =
            AccessTools.FieldRefAccess<Beam, BeamState>("state");
        private static readonly AccessTools.FieldRef<Beam, bool> onFirstFrameRef =
            AccessTools.FieldRefAccess<Beam, bool>("onFirstFrame");
        private static readonly AccessTools.FieldRef<Beam, Fix> timeSinceBeamStartRef =
            AccessTools.FieldRefAccess<Beam, Fix>("timeSinceBeamStart");
        private static readonly AccessTools.FieldRef<Beam, int> beamIndexRef =
            AccessTools.FieldRefAccess<Beam, int>("beamIndex");
        private static readonly AccessTools.FieldRef<Beam, PlayerInfo> playerInfoRef =
            AccessTools.FieldRefAccess<Beam, PlayerInfo>("playerInfo");
        private static readonly AccessTools.FieldRef<Beam, InterruptableAudio> loadingSoundRef =
            AccessTools.FieldRefAccess<Beam, InterruptableAudio>("loadingSound");
        /// <summary>
        /// These names are looked up once, when the class is first used, so every later call skips
        /// reflection.
        /// </summary>
        private static readonly System.Action<Beam> startBeam =
            AccessTools.MethodDelegate<System.Action<Beam>>(AccessTools.Method(typeof(Beam), "StartBeam"));
        private static readonly System.Action<Beam> stopBeam =
            AccessTools.MethodDelegate<System.Action<Beam>>(AccessTools.Method(typeof(Beam), "Stop"));

        private static readonly AccessTools.FieldRef<Player, Player.InputProfile> inputsRef =
            AccessTools.FieldRefAccess<Player, Player.InputProfile>("Inputs");

        /// <summary>
        /// Holds at most one entry per beam, because a second Start on the same beam only resets
        /// the existing entry.
        /// </summary>
        private static readonly List<Charge> active = new List<Charge>();

        /// <summary>
        /// Lets the patches skip the list scan on every beam update while nothing is overcharging.
        /// </summary>
        public static bool Any { get { return active.Count > 0; } }

        /// <summary>
        /// True while the beam is still in its charging state.
        /// </summary>
        public static bool IsCharging(Beam beam)
        {
            return stateRef(beam) == BeamState.CreatingBeam;
        }

        /// <summary>
        /// Stops the beam's loading sound if it is still the one the audio manager last played.
        /// </summary>
        public static void OnBeamFrozen(Beam beam)
        {
            InterruptableAudio loading = loadingSoundRef(beam);
            AudioManager audio = Sfx.Audio;
            // The matching play count means the source has not been reused for a later sound, so
            // stopping it cannot cut off another sound.
            if (audio != null && loading.source != null && loading.timesPlayed == audio.TimesSoundsPlayed(loading))
            {
                loading.source.Stop();
            }
        }

        /// <summary>
        /// Starts the overcharge for a beam, or restarts it if the beam is already overcharging.
        /// A beam that is still charging is started right away.
        /// </summary>
        public static void Start(Beam beam)
        {
            // Beams that are destroyed or inactive are ignored; Tick would drop them on its next
            // pass anyway.
            if (beam == null || beam.IsDestroyed || !beam.gameObject.activeInHierarchy) return;

            BeamState state = stateRef(beam);
            // A beam already in this state is left alone.
            if (state == BeamState.ShrinkingBeam) return;

            // A beam that is still charging skips the rest of its charge-up and starts firing at
            // once.
            if (state == BeamState.CreatingBeam)
            {
                onFirstFrameRef(beam) = false;
                startBeam(beam);
            }

            // Restart the beam's own timer.
            timeSinceBeamStartRef(beam) = Fix.Zero;

            // A restart only resets the overcharge time, so it plays no second sound or shake and
            // adds no second entry.
            foreach (Charge existing in active)
            {
                if (existing.Beam == beam)
                {
                    existing.Time = Fix.Zero;
                    return;
                }
            }

            // Player id and button index are captured now, so ForceButton can find the input
            // without going back to the beam.
            PlayerInfo info = playerInfoRef(beam);
            active.Add(new Charge
            {
                Beam = beam,
                PlayerId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                Time = Fix.Zero
            });

            Sfx.Play("beamFire");
            IceVisuals.ShakeCamera(0.9f);
        }

        /// <summary>
        /// For example, halfway through OverchargeTime the result is the average of the start and
        /// end scales; past the end it stays at the end scale.
        /// </summary>
        private static Fix ScaleFactor(Charge c)
        {
            Fix progress = Fix.Clamp01(c.Time / FreezeTuning.OverchargeTime);
            return Fix.Lerp(FreezeTuning.OverchargeStartScale, FreezeTuning.OverchargeEndScale, progress);
        }

        private static Charge Find(Beam beam)
        {
            foreach (Charge c in active)
            {
                if (c.Beam == beam) return c;
            }
            return null;
        }

        public static void Tick(Fix dt)
        {
            // Runs backwards so RemoveAt does not skip the next entry. An entry is also dropped as
            // soon as its beam leaves ContinuousBeam, so a beam the game ends early stops being
            // widened.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                Charge c = active[i];
                if (c.Beam == null || c.Beam.IsDestroyed || !c.Beam.gameObject.activeInHierarchy
                    || stateRef(c.Beam) != BeamState.ContinuousBeam)
                {
                    active.RemoveAt(i);
                    continue;
                }

                // While time is stopped for the owner, the overcharge does not advance.
                if (GameTime.IsTimeStoppedFor(c.PlayerId)) continue;

                c.Time += dt;
                // When time runs out, the entry is dropped and the game's own Stop ends the beam.
                if (c.Time >= FreezeTuning.OverchargeTime)
                {
                    active.RemoveAt(i);
                    stopBeam(c.Beam);
                }
            }
        }

        /// <summary>
        /// Drops every running overcharge.
        /// </summary>
        public static void ResetAll()
        {
            active.Clear();
        }

        /// <summary>
        /// This multiplies the scale UpdateBeam has just written, so the widening does not compound
        /// from frame to frame.
        /// </summary>
        internal static void AfterUpdateBeam(Beam beam)
        {
            Charge charge = Find(beam);
            if (charge == null) return;

            int index = beamIndexRef(beam);
            DetPhysics physics = DetPhysics.Get();
            // A beam index outside beamBodies leaves the physics body untouched.
            if (index < 0 || physics == null || index >= physics.beamBodies.Length) return;

            // Widen the physics body that UpdateBeam has just written.
            physics.beamBodies[index].scale = physics.beamBodies[index].scale * ScaleFactor(charge);
        }

        /// <summary>
        /// Holds the owner's ability button down while the game's UpdateSim() runs,
        /// so the beam keeps firing. Returns what has to be restored afterwards.
        /// </summary>
        internal static ForcedButton ForceButton(Beam beam)
        {
            Charge charge = Find(beam);
            // A default ForcedButton has Active false, so its Restore does nothing.
            if (charge == null) return default(ForcedButton);

            Player player = PlayerHandler.Get().GetPlayer(charge.PlayerId);
            if (player == null) return default(ForcedButton);
            Player.InputProfile inputs = inputsRef(player);
            if (inputs == null) return default(ForcedButton);

            // The earlier button state is saved, so a real press by the player is still there
            // after Restore.
            ForcedButton restore = new ForcedButton
            {
                Inputs = inputs,
                Index = charge.ButtonIndex,
                Previous = Get(inputs, charge.ButtonIndex),
                Active = true
            };
            Set(inputs, charge.ButtonIndex, true);
            return restore;
        }

        /// <summary>
        /// Indexes 0 to 2 follow AbilityButtonUsedIndex012; any other index reads as not pressed,
        /// and Set ignores it.
        /// </summary>
        private static bool Get(Player.InputProfile p, int index)
        {
            switch (index)
            {
                case 0: return p.firstAbilityButton_IS_DOWN;
                case 1: return p.secondAbilityButton_IS_DOWN;
                case 2: return p.thirdAbilityButton_IS_DOWN;
                default: return false;
            }
        }

        private static void Set(Player.InputProfile p, int index, bool value)
        {
            switch (index)
            {
                case 0: p.firstAbilityButton_IS_DOWN = value; break;
                case 1: p.secondAbilityButton_IS_DOWN = value; break;
                case 2: p.thirdAbilityButton_IS_DOWN = value; break;
            }
        }

        internal struct ForcedButton
        {
            public Player.InputProfile Inputs;
            public int Index;
            public bool Previous;
            public bool Active;

            public void Restore()
            {
                if (Active) Set(Inputs, Index, Previous);
            }
        }
    }

    /// <summary>
    /// Widens an overcharging beam after the game has updated it.
    /// </summary>
    [HarmonyPatch(typeof(Beam), "UpdateBeam")]
    internal static class Patch_Beam_UpdateBeam
    {
        private static void Postfix(Beam __instance)
        {
            if (BeamOvercharge.Any) BeamOvercharge.AfterUpdateBeam(__instance);
        }
    }

    /// <summary>
    /// Holds the ability button down for an overcharging beam during UpdateSim.
    /// </summary>
    [HarmonyPatch(typeof(Beam), "UpdateSim")]
    internal static class Patch_Beam_UpdateSim
    {
        /// <summary>
        /// Holds only the UpdateSim call in progress: Prefix fills it and Finalizer always clears
        /// it.
        /// </summary>
        private static BeamOvercharge.ForcedButton pending;

        private static void Prefix(Beam __instance)
        {
            pending = BeamOvercharge.Any
                ? BeamOvercharge.ForceButton(__instance)
                : default(BeamOvercharge.ForcedButton);
        }

        /// <summary>
        /// Restores the button even if UpdateSim() throws, hence a Finalizer.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            pending.Restore();
            pending = default(BeamOvercharge.ForcedButton);
            // Returning the exception as received passes it on unchanged; returning null would
            // swallow it.
            return __exception;
        }
    }
}
