// Stand-in for the Unity engine's player loop, which can't be had here. Not engine API: the host
// (example/) calls Step once a frame. Each step: Start once before a behaviour's first Update,
// Update, coroutines, LateUpdate, due destroys, then audio (UnityAudio.cs). Lifecycle methods are
// found by reflection, private or not, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<float, Object>> pendingDestroys = new List<KeyValuePair<float, Object>>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Tells the host each time a source starts a clip: source, clip, volume.</summary>
        public static event Action<AudioSource, AudioClip, float> SoundStarted;

        /// <summary>The listener output of the last step, interleaved stereo.</summary>
        public static float[] LastOutput => Mixer.LastBlock;

        internal static void OnSoundStarted(AudioSource s, AudioClip c, float volume) => SoundStarted?.Invoke(s, c, volume);

        /// <summary>One frame of dt seconds of game time.</summary>
        public static void Step(float dt)
        {
            // Only Start, Update, coroutines and LateUpdate run; unlike Unity, FixedUpdate is
            // never called.
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            var now = behaviours.ToArray();
            foreach (var b in now)
                if (Runs(b) && started.Add(b)) Call(b, "Start");
            foreach (var b in now)
                if (Runs(b) && started.Contains(b)) Call(b, "Update");
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (Time.frameCount >= co.resumeFrame && Time.time >= co.resumeAt) Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var b in now)
                if (Runs(b) && started.Contains(b)) Call(b, "LateUpdate");
            var due = pendingDestroys.FindAll(p => p.Key <= Time.time);
            pendingDestroys.RemoveAll(p => p.Key <= Time.time);
            foreach (var p in due) DestroyNow(p.Value);
            Mixer.Render(dt);
        }

        /// <summary>Destroys every object at once, for a host that builds a new world. Game time goes on.</summary>
        public static void Clear()
        {
            foreach (var go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            pendingDestroys.Clear();
            coroutines.Clear();
            AudioListener.volume = 1f;
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(Component c)
        {
            if (c is AudioSource s) Mixer.sources.Add(s);
            if (c is not MonoBehaviour b) return;
            behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(MonoBehaviour b)
        {
            if (awoken.Add(b)) Call(b, "Awake");
            if (b.enabled && !b.destroyed) Call(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool isActive = go.activeInHierarchy;
            if (isActive == wasActive) return;
            foreach (var b in Behaviours(go))
            {
                if (isActive) Wake(b);
                else if (b.enabled) Call(b, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b is not MonoBehaviour m || m.gameObject == null || !m.gameObject.activeInHierarchy) return;
            if (m.enabled) Wake(m);
            else Call(m, "OnDisable");
        }

        static IEnumerable<MonoBehaviour> Behaviours(GameObject go)
        {
            foreach (var c in go.components.ToArray()) if (c is MonoBehaviour b) yield return b;
            foreach (var child in go.transform.children.ToArray())
                foreach (var b in Behaviours(child.gameObject)) yield return b;
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj is null || obj.destroyed) return;
            pendingDestroys.Add(new KeyValuePair<float, Object>(Time.time + Math.Max(0f, delay), obj));
        }

        /// <summary>
        /// Never calls OnDestroy, which Unity calls on each destroyed behaviour that had been
        /// awoken.
        /// </summary>
        static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.transform.parent = null;
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnDisable");
                    behaviours.Remove(b);
                    started.Remove(b);
                    awoken.Remove(b);
                }
                if (c is AudioSource s) Mixer.sources.Remove(s);
                if (c is not Transform) c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }

        internal static T[] Find<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in objects)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        internal static MethodInfo Method(Type type, string name, Type[] args)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            return methods[(type, name)] = m;
        }

        static void Call(MonoBehaviour b, string name)
        {
            var m = Method(b.GetType(), name, Type.EmptyTypes);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(b, name, e.InnerException); }
        }

        internal static void Report(Object o, string where, Exception e) =>
            Console.Error.WriteLine($"[Engine] {o.GetType().Name}.{where} threw: {e}");

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Advance(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        /// <summary>Runs the routine to its next yield; a yielded IEnumerator runs to its end first.</summary>
        static void Advance(Coroutine co)
        {
            while (true)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(co.owner, "coroutine", e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator inner:
                        co.stack.Push(inner);
                        continue;
                    case WaitForSeconds w:
                        co.resumeAt = Time.time + w.seconds;
                        co.resumeFrame = Time.frameCount + 1;
                        return;
                    default:
                        co.resumeAt = Time.time;
                        co.resumeFrame = Time.frameCount + 1;
                        return;
                }
            }
        }
    }
}
