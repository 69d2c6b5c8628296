// The engine stand-in's inner workings: messages by name, activation, coroutines, invokes, destroys, Instantiate, and the frame's own player-loop systems.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;
using PL = UnityEngine.PlayerLoop;

namespace UnityEngine
{
    internal static class Engine
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // ---- Messages by name ----
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new();

        internal static MethodInfo Method(Type type, string name, int argc)
        {
            if (s_Methods.TryGetValue((type, name, argc), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Object); t = t.BaseType)
                m = t.GetMethods(Inst).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc && !x.ContainsGenericParameters);
            return s_Methods[(type, name, argc)] = m;
        }

        static object Run(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (ArgumentException e) { Debug.LogException(e); }
            return null;
        }

        internal static void Send(Object target, string name)
        {
            var m = Method(target.GetType(), name, 0);
            if (m == null) return;
            var r = Run(m, target, null);
            if (r is IEnumerator e && target is MonoBehaviour mb && !mb.m_Destroyed) StartCoroutine(mb, e, name);
        }

        internal static bool SendArg(Object target, string name, object arg)
        {
            var m = Method(target.GetType(), name, 1);
            if (m != null) { Run(m, target, new[] { arg }); return true; }
            m = Method(target.GetType(), name, 0);
            if (m != null) { Run(m, target, null); return true; }
            return false;
        }

        internal static object Call(MonoBehaviour target, string name, object arg)
        {
            var m = arg != null ? Method(target.GetType(), name, 1) ?? Method(target.GetType(), name, 0) : Method(target.GetType(), name, 0);
            return m == null ? null : Run(m, target, m.GetParameters().Length == 1 ? new[] { arg } : null);
        }

        internal static void SendToAll(GameObject go, string name)
        {
            foreach (var c in go.m_Components.OfType<MonoBehaviour>().ToList())
                if (c.m_Awoken && !c.m_Destroyed) Send(c, name);
        }

        internal static void SendToAllBehaviours(string name)
        {
            foreach (var b in s_Behaviours.ToList()) if (!b.m_Destroyed) Send(b, name);
        }

        // ---- Activation ----
        static readonly List<MonoBehaviour> s_Behaviours = new();
        static readonly List<MonoBehaviour> s_PendingStart = new();

        internal static void Awaken(Component c)
        {
            if (c.m_Awoken || c.m_Destroyed) return;
            c.m_Awoken = true;
            UnitySynchronizationContext.Ensure();
            if (c is MonoBehaviour mb)
            {
                s_Behaviours.Add(mb);
                s_PendingStart.Add(mb);
                Send(mb, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.m_Destroyed && c.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.m_Active) return;
            b.m_Active = true;
            Send(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.m_Active) return;
            b.m_Active = false;
            Send(b, "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var c in go.m_Components.ToList())
            {
                if (c.m_Destroyed || go.activeInHierarchy != active) continue;
                if (active)
                {
                    if (!c.m_Awoken) Awaken(c);
                    else if (c is Behaviour b && b.enabled) Enable(b);
                }
                else
                {
                    if (c is Behaviour b) Disable(b);
                    if (c is MonoBehaviour mb) StopCoroutines(mb, null);
                }
            }
            foreach (var child in go.transform.m_Children.ToList())
                if (child.gameObject.activeSelf && go.activeInHierarchy == active) ActivationChanged(child.gameObject, active);
        }

        // The object it is called on is always searched, whatever includeInactive says.
        internal static IEnumerable<Component> InChildren(GameObject go, Type type, bool includeInactive, bool self = true)
        {
            if (!self && !includeInactive && !go.activeInHierarchy) yield break;
            foreach (var c in go.Live.Where(type.IsInstanceOfType).ToList()) yield return c;
            foreach (var child in go.transform.m_Children.ToList())
                foreach (var c in InChildren(child.gameObject, type, includeInactive, false)) yield return c;
        }

        internal static IEnumerable<Component> InParents(GameObject go, Type type, bool includeInactive)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Live.Where(type.IsInstanceOfType).ToList()) yield return c;
        }

        // ---- Destroy ----
        static readonly List<Object> s_ToDestroy = new();
        static readonly List<(Object obj, float time)> s_DestroyLater = new();
        internal static void DestroyAtFrameEnd(Object o) => s_ToDestroy.Add(o);
        internal static void DestroyLater(Object o, float time) => s_DestroyLater.Add((o, time));

        static void ProcessDestroys()
        {
            for (int i = 0; i < s_DestroyLater.Count; i++)
                if (s_DestroyLater[i].time <= Time.time) { Object.Destroy(s_DestroyLater[i].obj); s_DestroyLater.RemoveAt(i--); }
            while (s_ToDestroy.Count > 0)
            {
                var list = s_ToDestroy.ToList();
                s_ToDestroy.Clear();
                foreach (var o in list) if (!o.m_Destroyed) o.DestroyNow();
            }
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        // ---- Coroutines ----
        static readonly List<Coroutine> s_Coroutines = new();
        enum Wait { Frame, Fixed, EndOfFrame }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string method)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Root = routine, m_Method = method };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            c.m_Done = true;
            s_Coroutines.Remove(c);
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var c in s_Coroutines.Where(c => c.m_Owner == (object)owner && (match == null || match(c))).ToList()) StopCoroutine(c);
        }

        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0) { StopCoroutine(c); return; }
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(c); return; }
                if (c.m_Done) return;
                if (!moved) { c.m_Stack.Pop(); continue; }
                var y = top.Current;
                c.m_WaitFrame = Time.frameCount;
                c.m_WaitUntil = 0;
                switch (y)
                {
                    case IEnumerator e when top is not CustomYieldInstruction: c.m_Stack.Push(e); continue;
                    case WaitForSeconds w: c.m_Wait = Wait.Frame; c.m_WaitUntil = Time.time + w.m_Seconds; return;
                    case WaitForFixedUpdate: c.m_Wait = Wait.Fixed; return;
                    case WaitForEndOfFrame: c.m_Wait = Wait.EndOfFrame; return;
                    case Coroutine other: if (other.m_Done) continue; c.m_Wait = other; return;
                    case AsyncOperation op: if (op.isDone) continue; c.m_Wait = op; return;
                    default: c.m_Wait = Wait.Frame; return;
                }
            }
        }

        static void ResumeCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (var c in s_Coroutines.ToList())
            {
                if (c.m_Done) continue;
                if (!c.m_Owner || !c.m_Owner.gameObject.activeInHierarchy) { StopCoroutine(c); continue; }
                if (ready(c)) Step(c);
            }
        }

        static bool ReadyDynamic(Coroutine c) => c.m_Wait switch
        {
            Wait.Frame => Time.frameCount > c.m_WaitFrame && Time.time >= c.m_WaitUntil,
            Coroutine other => other.m_Done,
            AsyncOperation op => op.isDone,
            _ => false,
        };

        // ---- Invoke ----
        sealed class Invocation { public MonoBehaviour owner; public string method; public float due, repeat; }
        static readonly List<Invocation> s_Invokes = new();

        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat) =>
            s_Invokes.Add(new Invocation { owner = owner, method = method, due = Time.time + time, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_Invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            s_Invokes.Any(i => i.owner == (object)owner && (method == null || i.method == method));

        static void RunInvokes()
        {
            foreach (var i in s_Invokes.ToList())
            {
                if (!s_Invokes.Contains(i)) continue;
                if (!i.owner) { s_Invokes.Remove(i); continue; }
                if (Time.time < i.due) continue;
                if (i.repeat < 0) s_Invokes.Remove(i); else i.due += Math.Max(i.repeat, Time.deltaTime);
                if (i.owner.isActiveAndEnabled || i.repeat < 0) Call(i.owner, i.method, null);
            }
        }

        // ---- Script phases ----
        static void RunStarts()
        {
            if (s_PendingStart.Count == 0) return;
            var list = s_PendingStart.ToList();
            s_PendingStart.Clear();
            foreach (var b in list)
            {
                if (b.m_Destroyed || b.m_Started) continue;
                if (b.isActiveAndEnabled) { b.m_Started = true; Send(b, "Start"); }
                else s_PendingStart.Add(b);
            }
        }

        static void RunMessage(string name)
        {
            // Update, FixedUpdate and LateUpdate reach behaviours in the order they woke, with no
            // script execution order. Unity applies that order from its settings and from
            // DefaultExecutionOrder.
            foreach (var b in s_Behaviours.ToList())
                if (b.m_Started && b.m_Active && !b.m_Destroyed && Method(b.GetType(), name, 0) is { } m) Run(m, b, null);
        }

        static void FixedScripts() { RunStarts(); RunMessage("FixedUpdate"); }
        static void Physics2DStep() => Physics2D.FixedStep();
        static void DelayedFixed() => ResumeCoroutines(c => c.m_Wait is Wait.Fixed);
        static void UpdateScripts() { RunStarts(); RunMessage("Update"); }
        static void DelayedDynamic() => ResumeCoroutines(ReadyDynamic);
        static void LateUpdateScripts() => RunMessage("LateUpdate");
        static void EndOfFrame() { ResumeCoroutines(c => c.m_Wait is Wait.EndOfFrame); ProcessDestroys(); }

        static PlayerLoopSystem Sys(Type type, PlayerLoopSystem.UpdateFunction f = null) => new() { type = type, updateDelegate = f };
        static PlayerLoopSystem Phase(Type type, params PlayerLoopSystem[] subs) => new() { type = type, subSystemList = subs };

        /// <summary>
        /// Systems built without an update function, such as the input, renderer and director
        /// entries, do nothing in this stub, and the tree holds only these few entries. Unity's
        /// default loop has many more systems, and the ones named here do real work there. Time is
        /// advanced by Frame itself, not by the TimeUpdate entry.
        /// </summary>
        internal static PlayerLoopSystem DefaultLoop() => Phase(null,
            Phase(typeof(PL.TimeUpdate), Sys(typeof(PL.TimeUpdate.WaitForLastPresentationAndUpdateTime))),
            Phase(typeof(PL.Initialization), Sys(typeof(PL.Initialization.ProfilerStartFrame)), Sys(typeof(PL.Initialization.SynchronizeState)), Sys(typeof(PL.Initialization.SynchronizeInputs))),
            Phase(typeof(PL.EarlyUpdate), Sys(typeof(PL.EarlyUpdate.UpdateInputManager)), Sys(typeof(PL.EarlyUpdate.ScriptRunDelayedStartupFrame))),
            Phase(typeof(PL.FixedUpdate), Sys(typeof(PL.FixedUpdate.ScriptRunBehaviourFixedUpdate), FixedScripts),
                Sys(typeof(PL.FixedUpdate.Physics2DFixedUpdate), Physics2DStep), Sys(typeof(PL.FixedUpdate.ScriptRunDelayedFixedFrameRate), DelayedFixed)),
            Phase(typeof(PL.PreUpdate), Sys(typeof(PL.PreUpdate.Physics2DUpdate)), Sys(typeof(PL.PreUpdate.NewInputUpdate))),
            Phase(typeof(PL.Update), Sys(typeof(PL.Update.ScriptRunDelayedTasks), RunInvokes), Sys(typeof(PL.Update.ScriptRunBehaviourUpdate), UpdateScripts),
                Sys(typeof(PL.Update.ScriptRunDelayedDynamicFrameRate), DelayedDynamic), Sys(typeof(PL.Update.DirectorUpdate))),
            Phase(typeof(PL.PreLateUpdate), Sys(typeof(PL.PreLateUpdate.ScriptRunBehaviourLateUpdate), LateUpdateScripts)),
            Phase(typeof(PL.PostLateUpdate), Sys(typeof(PL.PostLateUpdate.UpdateAllRenderers)), Sys(typeof(PL.PostLateUpdate.FinishFrameRendering), EndOfFrame)));

        // ---- Frame ----
        static double s_FixedAccum;

        internal static void Frame()
        {
            Time.frameCount++;
            // Each frame advances unscaled time by the constant Time.FrameStep, unlike Unity,
            // which measures the real time elapsed since the previous frame. With a step of 0.02
            // and a time scale of 0.5, Time.time grows by exactly 0.01 per frame, whatever the
            // wall clock does.
            Time.unscaledDeltaTime = Time.FrameStep;
            Time.s_UnscaledTime += Time.FrameStep;
            float dt = Time.FrameStep * Time.timeScale;
            Time.s_Time += dt;
            s_FixedAccum += Math.Min(dt, Time.maximumDeltaTime);
            UnitySynchronizationContext.Ensure();
            UnitySynchronizationContext.ExecuteTasks();
            foreach (var phase in LowLevel.PlayerLoop.GetCurrentPlayerLoop().subSystemList ?? Array.Empty<PlayerLoopSystem>())
            {
                if (phase.type == typeof(PL.FixedUpdate))
                {
                    while (Time.fixedDeltaTime > 0 && s_FixedAccum >= Time.fixedDeltaTime - 1e-6)
                    {
                        s_FixedAccum -= Time.fixedDeltaTime;
                        Time.s_FixedTime += Time.fixedDeltaTime;
                        Time.deltaTime = Time.fixedDeltaTime;
                        Time.inFixedTimeStep = true;
                        RunSystem(phase);
                        Time.inFixedTimeStep = false;
                    }
                    Time.deltaTime = dt;
                }
                else
                {
                    Time.deltaTime = dt;
                    RunSystem(phase);
                }
            }
        }

        static void RunSystem(in PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (s.subSystemList != null)
                foreach (var sub in s.subSystemList) RunSystem(sub);
        }

        // ---- Instantiate: a deep copy of the GameObject tree, with references inside it remapped ----
        static readonly HashSet<Type> s_EngineTypes = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (srcGo is null)
            {
                var copy = original is ScriptableObject ? (Object)Activator.CreateInstance(original.GetType(), true) : original.CloneObject();
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) { Send(copy, "Awake"); Send(copy, "OnEnable"); }
                return copy;
            }
            var root = CloneTree(srcGo, map);
            foreach (var (from, to) in map.ToList()) if (from is Component && from is not Transform) CopyFields(from, to, map);
            root.name = srcGo.name + "(Clone)";
            var rt = root.transform;
            if (parent != null) { rt.SetParentRaw(parent); }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldStays) { rt.position = srcGo.transform.position; rt.rotation = srcGo.transform.rotation; }
            if (root.activeInHierarchy) ActivationChanged(root, true);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            go.SetActiveRaw(src.activeSelf);
            map[src] = go;
            if (src.transform is RectTransform) go.AddComponent(typeof(RectTransform));
            var st = src.transform; var dt = go.transform;
            map[st] = dt;
            CopyFields(st, dt, map);
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            foreach (var c in src.Live.ToList())
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                if (c is Behaviour b) ((Behaviour)nc).SetEnabledRaw(b.enabled);
                map[c] = nc;
            }
            foreach (var child in st.m_Children.ToList())
                CloneTree(child.gameObject, map).transform.SetParentRaw(dt);
            return go;
        }

        // Like the engine's serializer, a new component or asset holds empty arrays, lists and strings
        // and new instances of [Serializable] classes in its serialized fields, never null.
        internal static void SerializedDefaults(object o, int depth = 0)
        {
            if (depth > 10) return;
            for (var t = o.GetType(); t != null && t != typeof(object) && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(Inst))
                {
                    if (!Serialized(f) || f.IsDefined(typeof(SerializeReference), false) || f.GetValue(o) != null) continue;
                    var ft = f.FieldType;
                    if (ft == typeof(string)) f.SetValue(o, "");
                    else if (ft.IsArray) f.SetValue(o, Array.CreateInstance(ft.GetElementType(), 0));
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(o, Activator.CreateInstance(ft));
                    else if (ft.IsClass && !ft.IsAbstract && ft.IsSerializable && ft.Namespace?.StartsWith("System") != true && !typeof(Object).IsAssignableFrom(ft) && !typeof(Delegate).IsAssignableFrom(ft)
                             && ft.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
                    {
                        var v = Activator.CreateInstance(ft, true);
                        SerializedDefaults(v, depth + 1);
                        f.SetValue(o, v);
                    }
                }
        }

        static readonly object Skip = new();

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var t = from.GetType(); t != null && t != typeof(object) && !s_EngineTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(Inst))
                    if (Serialized(f) && CopyValue(f.GetValue(from), map, depth + 1) is var v && v != Skip) f.SetValue(to, v);
        }

        static bool Serialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false)
                || f.DeclaringType.Assembly == typeof(Object).Assembly && f.Name.EndsWith(">k__BackingField");
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string: return v;
                case Delegate: return Skip;
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType && type.Assembly == typeof(Object).Assembly) return v;
            if (depth > 10) return Skip;
            var element = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element != null && typeof(Delegate).IsAssignableFrom(element)) return Skip;
            if (v is Array a)
            {
                var na = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) if (CopyValue(a.GetValue(i), map, depth + 1) is var e && e != Skip) na.SetValue(e, i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) { var e = CopyValue(item, map, depth + 1); nl.Add(e == Skip ? null : e); }
                return nl;
            }
            if (type.Assembly == typeof(object).Assembly || !type.IsValueType && (type.Attributes & TypeAttributes.Serializable) == 0) return type.IsValueType ? v : Skip;
            object copy = type.IsValueType ? System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(v)
                : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(v, copy, map, depth);
            return copy;
        }
    }
}
