// Stand-in for Unity's low-level player loop: a tree of phases whose update delegates the frame loop calls.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            // The default loop holds only these seven phases, four with no steps and three with
            // one script step each, unlike Unity's, whose phases each hold many engine systems.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(PlayerLoop.Initialization)),
                    Phase(typeof(PlayerLoop.EarlyUpdate)),
                    Phase(typeof(PlayerLoop.FixedUpdate), typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)),
                    Phase(typeof(PlayerLoop.PreUpdate)),
                    Phase(typeof(PlayerLoop.Update), typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate)),
                    Phase(typeof(PlayerLoop.PreLateUpdate), typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    Phase(typeof(PlayerLoop.PostLateUpdate)),
                }
            };
        }

        static PlayerLoopSystem Phase(Type type, params Type[] steps)
        {
            var list = new PlayerLoopSystem[steps.Length];
            for (int i = 0; i < steps.Length; i++) list[i] = new PlayerLoopSystem { type = steps[i] };
            return new PlayerLoopSystem { type = type, subSystemList = list };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;

        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;

        internal static void Reset() => current = GetDefaultPlayerLoop();

        // Runs a frame: walks the current loop's top-level list in order and runs what stands there, each system with
        // its steps, where a script step calls what scriptsOf gives for its phase; the fixed-update phase goes through
        // fixedSteps, which runs it once a due fixed step.
        internal static void RunFrame(Func<Type, Action> scriptsOf, Action<Action> fixedSteps)
        {
            if (current.subSystemList == null) return;
            foreach (var p in current.subSystemList)
            {
                var system = p;
                if (system.type == typeof(FixedUpdate)) fixedSteps(() => Run(system, scriptsOf(system.type)));
                else Run(system, scriptsOf(system.type));
            }
        }

        static void Run(PlayerLoopSystem system, Action scripts)
        {
            // updateFunction and loopConditionFunction are never read here, unlike Unity, which
            // calls those native pointers; only updateDelegate and the ScriptRunBehaviour steps
            // run.
            if (system.type != null && system.type.DeclaringType != null && system.type.Name.StartsWith("ScriptRunBehaviour")) scripts?.Invoke();
            system.updateDelegate?.Invoke();
            if (system.subSystemList == null) return;
            foreach (var s in system.subSystemList) Run(s, scripts);
        }

        public struct Initialization { }
        public struct EarlyUpdate { }
        public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
        public struct PreUpdate { }
        public struct Update { public struct ScriptRunBehaviourUpdate { } }
        public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
        public struct PostLateUpdate { }
    }
}
