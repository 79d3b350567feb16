// The engine stand-in's runtime: the object registry, the life cycle as Unity runs it, coroutines, the frame
// loop and the main-thread SynchronizationContext. host/ and the tests drive it through Boot and Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Runs the game's scripts on simulated time. A registry of game objects and of behaviours,
    /// kept sorted by execution order, feeds each frame. Each frame advances the clocks, lets the
    /// player loop run the fixed, update and late phases, resumes end-of-frame coroutines, then
    /// carries out due destroys and any requested scene load. Awake, OnEnable, OnDisable and
    /// OnDestroy follow from activating, enabling and destroying. Every script callback goes
    /// through Call, so an exception is logged and the frame goes on.
    /// </summary>
    public static class Engine
    {
        internal sealed class Callbacks
        {
            public Action update, lateUpdate, fixedUpdate;
        }

        sealed class TypeCallbacks
        {
            public MethodInfo awake, onEnable, start, update, lateUpdate, fixedUpdate, onDisable, onDestroy;
            public int order;
        }

        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> pendingDestroys = new List<(Object, float)>();
        static readonly Dictionary<Type, TypeCallbacks> typeCallbacks = new Dictionary<Type, TypeCallbacks>();
        static readonly MainThreadContext context = new MainThreadContext();
        static bool sceneLoadRequested;

        /// <summary>Where Debug.Log lines go; standard output unless a test or the host sets it.</summary>
        public static Action<string> Log = Console.WriteLine;
        /// <summary>Builds the scene's root objects; called at boot and again on every SceneManager.LoadScene.</summary>
        public static Action SceneBuilder;
        /// <summary>Raised at the start of every frame, before any script runs (the input state latches here).</summary>
        public static event Action FrameStarted;
        /// <summary>Raised on every fixed step after FixedUpdate (physics and triggers run here).</summary>
        public static event Action FixedStep;

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        // ---------------------------------------------------------------- boot and frames

        /// <summary>Starts a fresh engine: runs the game's BeforeSceneLoad methods, builds the scene, then the AfterSceneLoad ones.</summary>
        public static void Boot(Assembly game, Action sceneBuilder)
        {
            Reset();
            Application.gameAssembly = game;
            SynchronizationContextSwap();
            var methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            RuntimeInitializeLoadType[] before = { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad };
            foreach (var phase in before)
            {
                foreach (var x in methods.Where(x => x.a.loadType == phase)) Call(() => x.m.Invoke(null, null));
            }
            SceneBuilder = sceneBuilder;
            SceneBuilder?.Invoke();
            SceneManager.RaiseSceneLoaded();
            foreach (var x in methods.Where(x => x.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad)) Call(() => x.m.Invoke(null, null));
        }

        /// <summary>Forgets every object and all engine state, as a new process would start.</summary>
        public static void Reset()
        {
            // Objects are only marked destroyed: no OnDisable or OnDestroy runs, and coroutines
            // are dropped without being disposed. Unity, when shutting down, sends OnDisable and
            // OnDestroy.
            foreach (var go in gameObjects)
            {
                go.destroyed = true;
                foreach (var c in go.components) c.destroyed = true;
            }
            gameObjects.Clear();
            behaviours.Clear();
            pendingStarts.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            context.Clear();
            sceneLoadRequested = false;
            QuitRequested = false;
            ExitCode = 0;
            Time.Reset();
            Application.targetFrameRate = -1;
            PlayerLoop.Reset();
            PlayerPrefs.Reload();
            Application.ClearHandlers();
            SceneManager.ClearHandlers();
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !QuitRequested; i++) Frame();
        }

        public static void RunSeconds(float seconds) => Step(Mathf.CeilToInt(seconds / Time.FrameSeconds));

        /// <summary>Runs frames until the condition holds or the simulated seconds run out; says whether it held.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            int frames = Mathf.CeilToInt(maxSeconds / Time.FrameSeconds);
            for (int i = 0; i < frames && !QuitRequested; i++)
            {
                if (condition()) return true;
                Frame();
            }
            return condition();
        }

        /// <summary>Queues an action to run on the frame thread during the next frame.</summary>
        public static void Post(Action action) => context.Post(_ => action(), null);

        static void SynchronizationContextSwap()
        {
            if (System.Threading.SynchronizationContext.Current != context) System.Threading.SynchronizationContext.SetSynchronizationContext(context);
        }

        static void Frame()
        {
            SynchronizationContextSwap();
            Time.frames++;
            // Every frame lasts exactly Time.FrameSeconds, scaled by timeScale for game time,
            // whatever the wall clock did; Unity measures the real time between frames. With
            // timeScale 0.5, a frame adds half of FrameSeconds to Time.time but the full amount to
            // unscaled time.
            Time.lastDelta = Time.FrameSeconds * Time.timeScale;
            Time.scaledTime += Time.lastDelta;
            Time.unscaledTimeValue += Time.FrameSeconds;
            FrameStarted?.Invoke();
            PlayerLoop.RunFrame(ScriptsOf, RunFixedSteps);
            ResumeWaiting(c => c.waitingOn is WaitForEndOfFrame);
            ProcessDestroys();
            if (sceneLoadRequested) LoadScene();
        }

        // What a phase's script step calls: the behaviours' FixedUpdate, Update (with starts, coroutines and posted
        // continuations) or LateUpdate.
        static Action ScriptsOf(Type phase)
        {
            if (phase == typeof(PlayerLoop.FixedUpdate)) return () => RunBehaviours(c => c.fixedUpdate);
            if (phase == typeof(PlayerLoop.PreLateUpdate)) return () => RunBehaviours(c => c.lateUpdate);
            if (phase != typeof(PlayerLoop.Update)) return null;
            return () =>
            {
                RunStarts();
                RunBehaviours(c => c.update);
                ResumeWaiting(IsReady);
                context.Drain();
            };
        }

        // Runs the fixed-update phase once for every fixed step due by now.
        static void RunFixedSteps(Action phase)
        {
            RunStarts();
            // Nothing like Unity's Time.maximumDeltaTime caps the catch-up. The loop runs until
            // fixed time is within one step of scaled time, so a frame of 0.5 scaled seconds with
            // fixedDeltaTime 0.02 runs 25 steps.
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.scaledTime)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    phase();
                    Call(() => FixedStep?.Invoke());
                    ResumeWaiting(c => c.waitingOn is WaitForFixedUpdate);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }
        }

        static void RunStarts()
        {
            foreach (var mb in pendingStarts.ToArray())
            {
                if (!mb.IsAlive) { pendingStarts.Remove(mb); continue; }
                if (!mb.isActiveAndEnabled || mb.started) continue;
                mb.started = true;
                pendingStarts.Remove(mb);
                var start = CallbacksOf(mb.GetType()).start;
                if (start == null) continue;
                Call(() =>
                {
                    if (start.Invoke(mb, null) is IEnumerator routine) StartCoroutine(mb, routine);
                });
            }
        }

        static void RunBehaviours(Func<Callbacks, Action> pick)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.started || !mb.isActiveAndEnabled) continue;
                var a = pick(mb.callbacks);
                if (a != null) Call(a);
            }
        }

        static void ProcessDestroys()
        {
            for (int i = 0; i < pendingDestroys.Count; i++)
            {
                var (obj, due) = pendingDestroys[i];
                if (due > Time.time) continue;
                pendingDestroys.RemoveAt(i--);
                DestroyNow(obj);
            }
            behaviours.RemoveAll(b => !b.IsAlive);
            coroutines.RemoveAll(c => c.done);
        }

        internal static void RequestSceneLoad() => sceneLoadRequested = true;

        static void LoadScene()
        {
            sceneLoadRequested = false;
            foreach (var go in gameObjects.ToArray())
            {
                if (go.IsAlive && go.transform.parentTransform == null && !go.dontDestroyOnLoad) DestroyNow(go);
            }
            SceneBuilder?.Invoke();
            SceneManager.RaiseSceneLoaded();
        }

        internal static void RequestQuit(int code)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.IsAlive) SendMessageTo(mb, "OnApplicationQuit", null);
            }
            QuitRequested = true;
            ExitCode = code;
        }

        /// <summary>Sends OnApplicationPause or OnApplicationFocus to every live behaviour, as the player would on losing focus.</summary>
        public static void SendApplicationEvent(string message, bool value)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.IsAlive) SendMessageTo(mb, message, value);
            }
        }

        // ---------------------------------------------------------------- registry

        internal static void RegisterGameObject(GameObject go) => gameObjects.Add(go);

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (var go in gameObjects.ToArray())
            {
                if (go.IsAlive) yield return go;
            }
        }

        internal static IEnumerable<Object> EnumerateObjects(Type type, bool includeInactive)
        {
            foreach (var go in gameObjects.ToArray())
            {
                if (!go.IsAlive || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type == typeof(GameObject)) { yield return go; continue; }
                foreach (var c in go.components.ToArray())
                {
                    if (c.IsAlive && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        internal static int RootIndex(Transform t)
        {
            int i = 0;
            foreach (var go in gameObjects)
            {
                if (go.transform == t) return i;
                if (go.IsAlive && go.transform.parentTransform == null) i++;
            }
            return -1;
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var previous = GameObject.constructing;
            GameObject.constructing = go;
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            finally
            {
                GameObject.constructing = previous;
            }
        }

        internal static RectTransform ConvertToRectTransform(GameObject go)
        {
            var old = go.transformComponent;
            var rt = (RectTransform)CreateComponent(go, typeof(RectTransform));
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.parentTransform = old.parentTransform;
            if (old.parentTransform != null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rt;
            rt.children = old.children;
            foreach (var child in rt.children) child.parentTransform = rt;
            go.components[go.components.IndexOf(old)] = rt;
            go.transformComponent = rt;
            old.destroyed = true;
            return rt;
        }

        // ---------------------------------------------------------------- life cycle

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) Register(mb);
            if (c.owner.activeInHierarchy) AwakeAndEnable(c);
        }

        static void Register(MonoBehaviour mb)
        {
            var tc = CallbacksOf(mb.GetType());
            mb.callbacks = new Callbacks
            {
                update = tc.update?.CreateDelegate<Action>(mb),
                lateUpdate = tc.lateUpdate?.CreateDelegate<Action>(mb),
                fixedUpdate = tc.fixedUpdate?.CreateDelegate<Action>(mb),
            };
            int at = behaviours.Count;
            while (at > 0 && CallbacksOf(behaviours[at - 1].GetType()).order > tc.order) at--;
            behaviours.Insert(at, mb);
        }

        static void AwakeAndEnable(Component c)
        {
            if (!c.IsAlive || !c.owner.activeInHierarchy) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour m) Invoke(m, CallbacksOf(m.GetType()).awake);
            }
            Enable(c as Behaviour);
        }

        static void Enable(Behaviour b)
        {
            if (b == null || !b.enabledFlag || b.enableNotified || !b.isActiveAndEnabled) return;
            b.enableNotified = true;
            if (b is MonoBehaviour mb)
            {
                Invoke(mb, CallbacksOf(mb.GetType()).onEnable);
                if (!mb.started && !mb.startQueued)
                {
                    mb.startQueued = true;
                    pendingStarts.Add(mb);
                }
            }
        }

        static void Disable(Behaviour b)
        {
            if (b == null || !b.enableNotified) return;
            b.enableNotified = false;
            if (b is MonoBehaviour mb) Invoke(mb, CallbacksOf(mb.GetType()).onDisable);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.IsAlive || !b.awoken) return;
            if (b.enabledFlag) Enable(b);
            else Disable(b);
        }

        internal static void ActiveStateChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            if (now) Activate(go);
            else Deactivate(go);
        }

        static void Activate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                AwakeAndEnable(c);
            }
            foreach (var child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeInHierarchy) Activate(child.gameObject);
            }
        }

        static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                Disable(c as Behaviour);
            }
            foreach (var child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            foreach (var p in pendingDestroys)
            {
                if (ReferenceEquals(p.obj, obj) && p.due <= Time.time + delay) return;
            }
            pendingDestroys.Add((obj, delay <= 0f ? float.NegativeInfinity : Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    DestroyTree(go);
                    go.transform.parentTransform?.children.Remove(go.transform);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + t.name);
                    break;
                case Component c:
                    if (c is Behaviour b) Disable(b);
                    DestroyComponent(c);
                    c.owner.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    obj.OnDestroyed();
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToArray()) DestroyComponent(c);
            go.destroyed = true;
            gameObjects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                if (mb.awoken) Invoke(mb, CallbacksOf(mb.GetType()).onDestroy);
            }
            c.destroyed = true;
            c.OnDestroyed();
        }

        // ---------------------------------------------------------------- messages

        static TypeCallbacks CallbacksOf(Type t)
        {
            if (typeCallbacks.TryGetValue(t, out var tc)) return tc;
            tc = new TypeCallbacks
            {
                awake = FindMethod(t, "Awake", 0),
                onEnable = FindMethod(t, "OnEnable", 0),
                start = FindMethod(t, "Start", 0),
                update = FindMethod(t, "Update", 0),
                lateUpdate = FindMethod(t, "LateUpdate", 0),
                fixedUpdate = FindMethod(t, "FixedUpdate", 0),
                onDisable = FindMethod(t, "OnDisable", 0),
                onDestroy = FindMethod(t, "OnDestroy", 0),
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            if (tc.update != null && tc.update.ReturnType != typeof(void)) tc.update = null;
            if (tc.lateUpdate != null && tc.lateUpdate.ReturnType != typeof(void)) tc.lateUpdate = null;
            if (tc.fixedUpdate != null && tc.fixedUpdate.ReturnType != typeof(void)) tc.fixedUpdate = null;
            typeCallbacks[t] = tc;
            return tc;
        }

        static MethodInfo FindMethod(Type t, string name, int parameters)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == parameters && !m.IsGenericMethodDefinition) return m;
                }
            }
            return null;
        }

        static void Invoke(MonoBehaviour mb, MethodInfo m)
        {
            if (m != null) Call(() => m.Invoke(mb, null));
        }

        /// <summary>Calls a message method (by name, with no argument or one) on a script, as Unity's messages do.</summary>
        internal static void SendMessageTo(object target, string name, object arg)
        {
            var m = FindMethod(target.GetType(), name, arg == null ? 0 : 1) ?? (arg != null ? FindMethod(target.GetType(), name, 0) : null);
            if (m == null) return;
            Call(() => m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }));
        }

        // Unity logs an exception thrown by a script callback and goes on with the frame.
        static void Call(Action a)
        {
            try
            {
                a();
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Debug.LogException(e.InnerException);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            c.waitingOn = null;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.done) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitingOn = y;
                c.yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                if (y is CustomYieldInstruction cy) _ = cy.keepWaiting;
                return;
            }
        }

        static bool IsReady(Coroutine c)
        {
            if (Time.frameCount <= c.yieldFrame) return false;
            switch (c.waitingOn)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= c.resumeAt;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                case WaitForEndOfFrame _: return false;
                case WaitForFixedUpdate _: return false;
                default: return true;
            }
        }

        static void ResumeWaiting(Func<Coroutine, bool> ready)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner.IsAlive) { Finish(c); continue; }
                if (ready(c)) Advance(c);
            }
        }

        // Stopping a coroutine disposes its enumerators, so their finally blocks run.
        static void Finish(Coroutine c)
        {
            if (c.done) return;
            c.done = true;
            while (c.stack.Count > 0)
            {
                var e = c.stack.Pop();
                if (e is IDisposable d) Call(d.Dispose);
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.owner == owner) Finish(routine);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.owner == owner && c.routine == routine) Finish(c);
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (ReferenceEquals(c.owner, owner)) Finish(c);
            }
        }
    }
}
