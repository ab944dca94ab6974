/*
 * Stand-in for Unity's engine core (UnityEngine): objects, game objects, components, transforms, the
 * frame loop on a stand-in clock, coroutines and Instantiate. Nothing is rendered. The stand-in-only
 * calls are on Engine: Step runs one frame, Reset empties the world (tests).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Object
    {
        private static int _nextId;
        private static readonly Dictionary<int, Object> Registry = new();
        private readonly int _id;
        private string _name = "";
        internal bool Destroyed;

        public Object()
        {
            _id = ++_nextId;
            Registry[_id] = this;
        }

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        internal static Object FindByInstanceID(int id) => Registry.TryGetValue(id, out var found) && found ? found : null;

        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.Destroyed;

        public static implicit operator bool(Object value) => !IsNull(value);

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => _id;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) Engine.Destroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) Engine.DestroyNow(obj);
        }

        /// <summary>
        /// Does nothing in this stub. In Unity it keeps the object alive across scene loads, but
        /// here Reset already spares only assets and there is no scene loading to outlive.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, null, position, rotation);

        /// <summary>
        /// Searches only Engine.Live, which never holds Transforms or GameObjects. So
        /// FindObjectsOfType&lt;Transform&gt;() or FindObjectsOfType&lt;GameObject&gt;() gives an
        /// empty array here, while Unity returns the loaded ones.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            Engine.Live.Where(c => c.gameObject.InScene && (includeInactive || c.gameObject.activeInHierarchy))
                .OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;
        internal bool IsAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Engine.Objects.Add(this);
            Engine.Attach(this, new Transform());
        }

        internal static GameObject CreateAsset(string name)
        {
            var asset = new GameObject(name) { IsAsset = true };
            return asset;
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is taken as a layer and any string as a tag here, and CompareTag just compares
        /// strings. Unity allows only layers 0 to 31 and throws when a tag not defined in the
        /// project is set.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new(!transform.root.gameObject.IsAsset);
        internal bool InScene => !Destroyed && !transform.root.gameObject.IsAsset;

        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy) Engine.ActivationChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent attributes are never read here, so adding a component does not also add
        /// the components it requires, unlike Unity.
        /// </summary>
        public Component AddComponent(Type type) => Engine.Attach(this, (Component)Activator.CreateInstance(type, true));

        public T GetComponent<T>() => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            result.AddRange(node.Components.Where(c => !c.Destroyed).OfType<T>());
            foreach (var child in node.transform.Children.ToArray())
                Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node != null; node = node.parent)
                if (node.gameObject.GetComponent<T>() is { } found && found is Object o && o) return found;
            return default;
        }

        /// <summary>Calls the named method on every component that declares it, as an animation event or SendMessage would.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            foreach (var component in Components.ToArray())
            {
                // A call with a value finds only one-parameter methods, and a call without one
                // finds only parameterless methods; Unity also calls a parameterless receiver when
                // a value is sent. A message nobody receives is silent here, whereas Unity's
                // default SendMessageOptions.RequireReceiver logs an error.
                var method = Engine.FindMessage(component.GetType(), methodName, value == null ? 0 : 1);
                if (method != null) Engine.Invoke(component, method, value == null ? null : new[] { value });
            }
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject is not null ? gameObject.name : base.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal bool Awoken, Started, Enabled;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string value) => gameObject.CompareTag(value);
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);

        /// <summary>Whether the engine sends this component its messages (a disabled Behaviour gets none but Awake).</summary>
        internal virtual bool IsEnabledForMessages => true;
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (Awoken && gameObject.activeInHierarchy) Engine.SetEnabled(this, value);
            }
        }

        internal override bool IsEnabledForMessages => _enabled;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Stopped = true;
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point) => Vector3.Scale(Inverse(lossyScale), Quaternion.Inverse(rotation) * (point - position));
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        private static Vector3 Inverse(Vector3 scale) => new(1f / scale.x, 1f / scale.y, 1f / scale.z);

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public bool IsChildOf(Transform ancestor)
        {
            for (var node = this; node != null; node = node._parent)
                if (node == ancestor) return true;
            return false;
        }

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform node = this;
            foreach (var part in path.Split('/'))
            {
                node = node.Children.FirstOrDefault(c => !c.Destroyed && c.name == part);
                if (node == null) return null;
            }
            return node;
        }

        public IEnumerator GetEnumerator() => Children.Where(c => !c.Destroyed).ToList().GetEnumerator();
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static partial class Application
    {
        /// <summary>
        /// Settable here and fixed to a Game_Data folder under the current directory. In Unity it
        /// is read-only and points at the running game's data folder.
        /// </summary>
        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Game_Data");
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected internal set; }
    }

    /// <summary>A running coroutine: a stack of enumerators, the innermost on top.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new();
        internal Func<bool> WaitingFor;
        internal bool Stopped, Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute
    {
        public SpaceAttribute() { }
        public SpaceAttribute(float height) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type type) => m_Type0 = type;
        public RequireComponent(Type type, Type type2) : this(type) => m_Type1 = type2;
    }

    /// <summary>
    /// The stand-in's engine: the world's objects and the frame loop. Step runs one frame on the stand-in
    /// clock: Start (before a component's first Update), Update, coroutines, LateUpdate, then the destroys that
    /// are due, with OnDestroy. An exception in a message is printed and kept in Errors, and the frame goes on.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Component> Live = new();
        internal static readonly List<Coroutine> Coroutines = new();
        private static readonly List<(Object Target, float Due)> PendingDestroys = new();
        private static readonly Dictionary<(Type, string, int), MethodInfo> Messages = new();

        /// <summary>Exceptions thrown by the messages and coroutines run so far.</summary>
        public static readonly List<Exception> Errors = new();

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;

            foreach (var component in Ready())
            {
                if (!component.Started)
                {
                    component.Started = true;
                    if (Call(component, "Start") is IEnumerator routine && component is MonoBehaviour behaviour)
                        StartCoroutine(behaviour, routine);
                }
                if (Ready(component)) Call(component, "Update");
            }

            foreach (var routine in Coroutines.ToArray()) Advance(routine);
            Coroutines.RemoveAll(r => r.Done);

            foreach (var component in Ready()) Call(component, "LateUpdate");

            var due = PendingDestroys.Where(p => p.Due <= Time.time).ToList();
            PendingDestroys.RemoveAll(due.Contains);
            foreach (var (target, _) in due) DestroyNow(target);
        }

        /// <summary>Runs frames of deltaTime seconds for the given time.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds - deltaTime / 2f; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Destroys every object of the scene (assets stay, as they outlive it) and sets the clock back to zero.</summary>
        public static void Reset()
        {
            foreach (var root in Objects.Where(o => o.transform.parent == null && o.InScene).ToArray()) DestroyNow(root);
            Coroutines.Clear();
            PendingDestroys.Clear();
            Errors.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        private static List<Component> Ready() => Live.Where(Ready).ToList();

        private static bool Ready(Component c) => c.gameObject.InScene && c.Awoken && c.IsEnabledForMessages && c.gameObject.activeInHierarchy;

        internal static Component Attach(GameObject owner, Component component)
        {
            component.gameObject = owner;
            owner.Components.Add(component);
            if (!(component is Transform)) Live.Add(component);
            if (owner.InScene && owner.activeInHierarchy) Wake(component);
            return component;
        }

        private static void Wake(Component component)
        {
            if (component.Awoken || component.Destroyed) return;
            component.Awoken = true;
            Call(component, "Awake");
            if (!component.Destroyed && component.IsEnabledForMessages) SetEnabled(component, true);
        }

        internal static void SetEnabled(Component component, bool enabled)
        {
            if (component.Enabled == enabled) return;
            component.Enabled = enabled;
            Call(component, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void ActivationChanged(GameObject root, bool active)
        {
            if (!root.InScene) return;
            var components = root.GetComponentsInChildren<Component>(true)
                .Where(c => c.gameObject.activeInHierarchy == active).ToList();
            foreach (var component in components)
            {
                if (active && !component.Awoken) Wake(component);
                else if (component.Awoken && component.IsEnabledForMessages) SetEnabled(component, active);
            }
            if (!active) Coroutines.Where(r => !r.Owner.gameObject.activeInHierarchy).ToList().ForEach(r => r.Stopped = true);
        }

        internal static void Destroy(Object target, float due) => PendingDestroys.Add((target, due));

        internal static void DestroyNow(Object target)
        {
            if (target.Destroyed) return;
            switch (target)
            {
                case GameObject gameObject:
                    foreach (var child in gameObject.transform.Children.ToArray()) DestroyNow(child.gameObject);
                    foreach (var component in Enumerable.Reverse(gameObject.Components.Skip(1).ToArray())) DestroyNow(component);
                    gameObject.transform.parent?.Children.Remove(gameObject.transform);
                    gameObject.transform.Destroyed = true;
                    Objects.Remove(gameObject);
                    break;
                case Transform transform when !transform.gameObject.Destroyed:
                    DestroyNow(transform.gameObject);
                    return;
                case Component component:
                    if (component.Awoken)
                    {
                        if (component.Enabled) SetEnabled(component, false);
                        Call(component, "OnDestroy");
                    }
                    component.gameObject.Components.Remove(component);
                    Live.Remove(component);
                    break;
            }
            target.Destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        /// <summary>Runs the coroutine up to its next wait, unless what it waits for is not over yet.</summary>
        private static void Advance(Coroutine routine)
        {
            if (routine.Done) return;
            if (routine.Stopped || !routine.Owner)
            {
                routine.Done = true;
                return;
            }
            if (routine.WaitingFor != null && !routine.WaitingFor()) return;
            routine.WaitingFor = null;

            while (routine.Stack.Count > 0)
            {
                var top = routine.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Report($"coroutine of {routine.Owner.GetType().Name}", exception);
                    routine.Done = true;
                    return;
                }

                if (!moved)
                {
                    routine.Stack.Pop();
                    continue;
                }

                switch (top.Current)
                {
                    case IEnumerator nested:
                        routine.Stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        float until = Time.time + wait.Seconds;
                        routine.WaitingFor = () => Time.time >= until;
                        return;
                    case AsyncOperation operation:
                        if (operation.isDone) continue;
                        routine.WaitingFor = () => operation.isDone;
                        return;
                    case Coroutine other:
                        routine.WaitingFor = () => other.Done;
                        return;
                    default:
                        int frame = Time.frameCount;
                        routine.WaitingFor = () => Time.frameCount > frame;
                        return;
                }
            }
            routine.Done = true;
        }

        internal static MethodInfo FindMessage(Type type, string name, int parameterCount)
        {
            if (Messages.TryGetValue((type, name, parameterCount), out var method)) return method;
            for (var t = type; method == null && t != null && t != typeof(Component); t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethod);
            return Messages[(type, name, parameterCount)] = method;
        }

        private static object Call(Component component, string message)
        {
            var method = FindMessage(component.GetType(), message, 0);
            return method == null ? null : Invoke(component, method, null);
        }

        internal static object Invoke(Component component, MethodInfo method, object[] arguments)
        {
            try
            {
                return method.Invoke(component, arguments);
            }
            catch (TargetInvocationException exception)
            {
                Report($"{component.GetType().Name}.{method.Name}", exception.InnerException);
                return null;
            }
        }

        private static void Report(string where, Exception exception)
        {
            Errors.Add(exception);
            Console.Error.WriteLine($"[Error  : Unity] Exception in {where}: {exception}");
        }

        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation)
            where T : Object
        {
            var source = original is Component c ? c.gameObject : original as GameObject;
            // Only GameObjects and components can be cloned here. Unity also instantiates other
            // objects such as materials or ScriptableObjects, where this stub throws
            // ArgumentException.
            if (source == null) throw new ArgumentException($"Instantiate of a {original.GetType().Name} is not supported by the stand-in");

            var map = new Dictionary<Object, Object>();
            var copy = CopyHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position is { } p) copy.transform.position = p;
            if (rotation is { } r) copy.transform.rotation = r;

            foreach (var (from, to) in map)
                if (from is Component fromComponent && !(from is Transform))
                    CopyFields(fromComponent, to, map, fromComponent.GetType());

            foreach (var component in copy.GetComponentsInChildren<Component>(true))
                if (copy.InScene && component.gameObject.activeInHierarchy) Wake(component);
            return (T)map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.SetActive(source.activeSelf);
            var transform = copy.transform;
            transform.localPosition = source.transform.localPosition;
            transform.localRotation = source.transform.localRotation;
            transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = transform;
            foreach (var component in source.Components.Skip(1).Where(c => !c.Destroyed))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                copy.Components.Add(clone);
                Live.Add(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.Children.Where(t => !t.Destroyed).ToArray())
                CopyHierarchy(child.gameObject, map).transform.SetParent(transform, false);
            return copy;
        }

        /// <summary>
        /// Copies what the engine would serialize: an engine type's whole state, and of the game's and the
        /// mod's types the public or [SerializeField] fields; serializable classes are copied in depth.
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type type)
        {
            for (var t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || !engineType && (field.IsInitOnly
                        || !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null))
                        continue;
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object reference: return map.TryGetValue(reference, out var mapped) ? mapped : reference;
                case string: return value;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var copied = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copied.Add(CopyValue(item, map));
                    return copied;
            }
            var type = value.GetType();
            if (type.IsValueType || !type.IsSerializable || type.IsSubclassOf(typeof(Delegate))) return value;
            var deep = Activator.CreateInstance(type, true);
            CopyFields(value, deep, map, type);
            return deep;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly partial struct Scene
    {
        private readonly bool _valid;
        internal Scene(bool valid) => _valid = valid;
        public bool IsValid() => _valid;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public partial class UnityEvent
    {
        [NonSerialized] private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() => _listeners.ToList().ForEach(l => l());
    }
}

namespace Unity.VisualScripting
{
    using UnityEngine;

    public static partial class ComponentHolderProtocol
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component =>
            gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}
