// Stand-in for Bopl Battle's Assembly-CSharp: the simulation loop (Updater, MonoUpdatable, GameTime). Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public abstract partial class MonoUpdatable
{
    public bool IsDestroyed => this == null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsEnabled() => enabled && gameObject.activeInHierarchy;

    public virtual void UpdateSim(Fix simDeltaTime) { }

    /// <summary>Called once by the Updater before the first UpdateSim.</summary>
    public virtual void Init() { }
}

public static partial class Updater
{
    static readonly HashSet<MonoUpdatable> inited = new HashSet<MonoUpdatable>();

    /// <summary>One simulation step: UpdateSim of every enabled MonoUpdatable (creation order), then physics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation(Fix deltaTime)
    {
        foreach (var m in Object.FindObjectsOfType<MonoUpdatable>())
        {
            if (m == null || !m.IsEnabled()) continue;
            if (inited.Add(m)) m.Init();
            m.UpdateSim(deltaTime);
        }
        DetPhysics.Get().Simulate(deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad()
    {
        inited.RemoveWhere(m => m == null);
        GameTime.timeStopperId = 0;
        GameTime.PlayerTimeScale = Fix.One;
        DetPhysics.Get().ResetLevel();
    }

    /// <summary>Destroys a simulated object and takes its colliders out of the physics.</summary>
    public static void DestroyFix(GameObject go)
    {
        if (go == null) return;
        foreach (var c in go.GetComponentsInChildren<DPhysicsCollider>(true))
            if (c.initHasBeenCalledField) { DetPhysics.Get().ListOf(c.shape).Remove(c); c.initHasBeenCalledField = false; }
        Object.Destroy(go);
    }
}

public static partial class GameTime
{
    public static Fix PlayerTimeScale = Fix.One;
    public static Fix FixedTimeStep = Fix.One / (Fix)60;
    /// <summary>Stand-in: id of the player who stopped time (0: time runs).</summary>
    public static int timeStopperId;
    public static bool IsTimeStopped() => timeStopperId != 0;
    public static bool IsTimeStoppedFor(int playerId) => timeStopperId != 0 && timeStopperId != playerId;
}
