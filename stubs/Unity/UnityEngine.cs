// Stand-in for the Unity engine's UnityEngine namespace: objects, components, behaviours with coroutines,
// transforms and the few engine components the game's scripts use. The frame loop is in FrameLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName;
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static void Destroy(Object obj)
        {
            // Unity delays destruction until after the current Update loop, but this stub destroys
            // at once, so the object already equals null when Destroy returns.
            if ((object)obj == null || obj.destroyed)
                return;
            if (obj is GameObject go)
                go.DestroyTree();
            else if (obj is Transform)
                Debug.LogError("Can't destroy Transform component of '" + ((Transform)obj).gameObject.name + "'");
            else if (obj is Component c)
                c.gameObject.RemoveComponent(c);
            else
                obj.destroyed = true;
        }

        /// <summary>Components of type T on active, live GameObjects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.live.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components).OfType<T>().Where(c => !c.destroyed).ToArray();
        }

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && this == null; }

        public override int GetHashCode() { return base.GetHashCode(); }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            live.Add(this);
            // Unity gives a new GameObject a plain Transform, but this stub always adds a
            // RectTransform, and transform reads it as the first component.
            AddComponent<RectTransform>();
        }

        public Transform transform { get { return (Transform)components[0]; } }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parent;
                return activeSelfValue && !destroyed && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (value != activeSelfValue)
                ChangeHierarchy(() => activeSelfValue = value);
        }

        /// <summary>
        /// Runs a change that may switch parts of this subtree off, then stops the coroutines of the
        /// behaviours it deactivated.
        /// </summary>
        internal void ChangeHierarchy(Action change)
        {
            // Unity also sends OnDisable and OnEnable when activity changes, but here the change
            // only stops the coroutines of behaviours left inactive.
            change();
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true))
                if (!b.gameObject.activeInHierarchy)
                    b.StopAllCoroutines();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Constructs the component (its constructor runs now), first adding what its RequireComponent
        /// attributes ask for, and fills its null serialized fields the way Unity's serializer would.
        /// Awake waits for the next frame of the frame loop.
        /// </summary>
        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
                if (!require.m_Type0.IsAbstract && GetComponent(require.m_Type0) == null)
                    AddComponent(require.m_Type0);
            // When the GameObject is active, Unity runs Awake before AddComponent returns; in this
            // stub it has not run yet.
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            FillSerializedFields(component, 0);
            components.Add(component);
            return component;
        }

        static void FillSerializedFields(object target, int depth)
        {
            if (depth > 7)
                return;
            for (Type t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity also serializes non-public fields marked SerializeField; this stub
                    // fills only public ones.
                    bool serialized = field.IsPublic && !field.IsDefined(typeof(NonSerializedAttribute)) && !field.IsInitOnly;
                    if (!serialized || field.GetValue(target) != null)
                        continue;
                    Type ft = field.FieldType;
                    object value = null;
                    if (ft == typeof(string))
                        value = "";
                    else if (ft.IsArray)
                        value = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                        value = Activator.CreateInstance(ft);
                    else if (ft.IsClass && !ft.IsAbstract && ft.IsDefined(typeof(SerializableAttribute), false)
                        && !typeof(Object).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null)
                    {
                        value = Activator.CreateInstance(ft);
                        FillSerializedFields(value, depth + 1);
                    }
                    if (value != null)
                        field.SetValue(target, value);
                }
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour b)
            {
                b.StopAllCoroutines();
                if (b.awoken)
                    FrameLoop.Send(b, "OnDestroy");
            }
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray().Reverse())
                if (!(c is Transform))
                    RemoveComponent(c);
            transform.SetParent(null);
            destroyed = true;
            transform.destroyed = true;
            live.Remove(this);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T found && !c.destroyed)
                    return found;
            return default(T);
        }

        internal Component GetComponent(Type type)
        {
            return components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        }

        /// <summary>Components of type T on this object and its descendants, this object first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in transform.children)
                child.gameObject.CollectInChildren(found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        internal bool awoken, started;

        /// <summary>
        /// Unity calls OnEnable and OnDisable when enabled changes; this stub's setter only stores
        /// the value.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled { get { return enabled && !destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield now; the frame loop resumes it after each Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!", this);
                return null;
            }
            Coroutine coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Advance(this);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines)
                c.done = true;
            coroutines.Clear();
        }

        internal void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.done && c.Ready())
                    c.Advance(this);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine
    {
        readonly IEnumerator routine;
        internal bool done;
        int resumeFrame;
        double resumeTime;
        Coroutine waitingFor;

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        internal bool Ready()
        {
            return Time.frameCount >= resumeFrame && Time.timeExact >= resumeTime - 1e-6
                && (waitingFor == null || waitingFor.done);
        }

        internal void Advance(MonoBehaviour owner)
        {
            bool more;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, owner);
                more = false;
            }
            if (!more)
            {
                done = true;
                owner.coroutines.Remove(this);
                return;
            }
            object current = routine.Current;
            resumeFrame = Time.frameCount + (FrameLoop.inStep ? 1 : 0);
            resumeTime = 0;
            waitingFor = null;
            if (current is WaitForSeconds wait)
                resumeTime = Time.timeExact + wait.seconds;
            else if (current is Coroutine other)
                waitingFor = other;
            else if (current is IEnumerator nested)
                waitingFor = owner.StartCoroutine(nested);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        Vector3 eulerAngles;

        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Like Unity's (read back from a rotation), each angle reads in [0, 360).</summary>
        public Vector3 localEulerAngles
        {
            get { return eulerAngles; }
            set { eulerAngles = new Vector3(Mathf.Repeat(value.x, 360f), Mathf.Repeat(value.y, 360f), Mathf.Repeat(value.z, 360f)); }
        }

        public Transform parent { get { return parentValue; } }

        public void SetParent(Transform newParent)
        {
            if (newParent == parentValue)
                return;
            for (Transform t = newParent; t != null; t = t.parentValue)
                if (t == this)
                    throw new InvalidOperationException("A transform can't be parented to its own descendant");
            gameObject.ChangeHierarchy(() =>
            {
                if (parentValue != null)
                    parentValue.children.Remove(this);
                parentValue = newParent;
                if (newParent != null)
                    newParent.children.Add(this);
            });
        }

        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    /// <summary>Colour multiplier that Graphic.CrossFadeColor animates, on top of the Graphic's own colour.</summary>
    public sealed class CanvasRenderer : Component
    {
        Color color = Color.white;

        public Color GetColor() { return color; }

        public void SetColor(Color value) { color = value; }
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;

        // No sound device here: playing makes no sound.
        public void Play() { }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Unity's RequireComponent can name up to three types, in m_Type0 to m_Type2; this stub
        /// takes only one.
        /// </summary>
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
