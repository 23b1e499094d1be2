// Stand-in for the Unity engine (UnityEngine): a registry of live objects, GameObjects with their
// components, transforms, the vector math that src/ uses, one clock, and Engine.Step, which plays
// one frame (Update on live behaviours, then the coroutines that are due). No renderer, no physics
// simulation: Physics.RaycastAll takes every live collider below the ray as flat ground.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool Destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        /// <summary>
        /// Inactive objects are found here too; Unity's FindObjectOfType and FindObjectsByType skip
        /// inactive objects unless asked to include them.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => Engine.LiveComponents<T>().FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.LiveComponents<T>().ToArray();

        /// <summary>
        /// Destruction takes effect at once here, marking the object destroyed and detaching it,
        /// and OnDestroy is never sent; Unity defers destruction to the end of the frame and sends
        /// OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            obj.Destroyed = true;
            if (obj is GameObject go)
            {
                Engine.Scene.Remove(go);
                foreach (var c in go.Components) c.Destroyed = true;
                foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
            }
            else if (obj is Component c) c.gameObject.Components.Remove(c);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? ((Component)target).gameObject;
            go.KeepOnLoad = true;
        }

        /// <summary>A copy of the GameObject with copies of its components, under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(original.activeSelf);
            copy.transform.parent = parent;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            // Components here are shallow copies, so their reference fields are shared with the
            // original, and child objects are not copied; Unity's Instantiate deep-copies
            // serialized fields and clones the whole hierarchy.
            foreach (var c in original.Components.Where(c => c is not Transform))
            {
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour mb) mb.Routines = new List<MonoBehaviour.Routine>();
                copy.Components.Add(clone);
                Engine.Send(clone, "Awake");
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Engine.Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Components on inactive children are included here; Unity's parameterless
        /// GetComponentsInChildren skips inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal new object MemberwiseClone() => base.MemberwiseClone();
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                value?.Children.Add(this);
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : _parent.rotation.Inverse() * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : _parent.rotation.Inverse() * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 up => rotation * Vector3.up;

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class MonoBehaviour : Component
    {
        internal sealed class Routine
        {
            internal IEnumerator Body;
            internal double DueAt;
            internal int DueFrame;
        }

        internal List<Routine> Routines = new List<Routine>();

        /// <summary>Runs the routine up to its first yield now; Engine.Step resumes it.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var r = new Routine { Body = routine };
            if (Engine.Resume(r)) Routines.Add(r);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Collider : Component { }

    public class WheelCollider : Collider
    {
        public bool isGrounded;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
    }

    public class Animator : Component { }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) => Seconds = time;
    }

    public sealed class WaitForFixedUpdate { }

    public enum FindObjectsSortMode { None }

    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Every live collider at or below the origin, within maxDistance, as flat ground
        /// at its transform's height; the direction is taken as straight down.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored, so every collider counts; Unity
            // filters hits by both.
            return Engine.LiveComponents<Collider>()
                .Select(c => new RaycastHit { collider = c, distance = origin.y - c.transform.position.y })
                .Where(h => h.distance >= 0f && h.distance <= maxDistance)
                .ToArray();
        }

        /// <summary>
        /// Does nothing here; Unity pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public static class Time
    {
        /// <summary>
        /// Here this is the simulated clock that Engine.Step advances, not wall time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)Engine.Now;
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        internal static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Degrees; applied about z, then x, then y, as the engine does.</summary>
        public static Quaternion Euler(Vector3 euler)
        {
            static Quaternion Axis(float deg, int axis)
            {
                float h = deg * MathF.PI / 360f, s = MathF.Sin(h);
                return new Quaternion(axis == 0 ? s : 0f, axis == 1 ? s : 0f, axis == 2 ? s : 0f, MathF.Cos(h));
            }
            return Axis(euler.y, 1) * Axis(euler.x, 0) * Axis(euler.z, 2);
        }

        public Vector3 eulerAngles
        {
            get
            {
                // From the rotation matrix of Ry * Rx * Rz.
                float r02 = 2f * (x * z + w * y), r22 = 1f - 2f * (x * x + y * y), r12 = 2f * (y * z - w * x);
                float r10 = 2f * (x * y + w * z), r11 = 1f - 2f * (x * x + z * z);
                static float Deg(float rad) => ((rad * 180f / MathF.PI) % 360f + 360f) % 360f;
                return new Vector3(Deg(MathF.Asin(Math.Clamp(-r12, -1f, 1f))), Deg(MathF.Atan2(r02, r22)), Deg(MathF.Atan2(r10, r11)));
            }
        }

        internal Quaternion Inverse() => new Quaternion(-x, -y, -z, w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public enum WeightedMode { None }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public WeightedMode weightedMode;

        public Keyframe(float time, float value) : this() { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
    }

    /// <summary>Not an engine type: what the loader and the game do to this stand-in from outside.
    /// Step plays one frame; NewScene drops every object not kept by DontDestroyOnLoad.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        private static int _frame;
        internal static double Now;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<T> LiveComponents<T>() =>
            Scene.ToList().SelectMany(go => go.Components.OfType<T>().ToList());

        /// <summary>Calls a message method (Awake, Update) of any visibility, if the type has one.</summary>
        internal static void Send(Component c, string message)
        {
            var type = c.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException ex) { Console.WriteLine($"[engine] {type.Name}.{message}: {ex.InnerException}"); }
        }

        /// <summary>Advances the clock by dt, calls Update on each live active behaviour, then resumes
        /// the coroutines whose yield is due.</summary>
        public static void Step(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Now += dt;
            _frame++;
            // Only activeSelf is checked, so behaviours under an inactive parent still get Update;
            // Unity requires the object to be active in the hierarchy.
            var behaviours = LiveComponents<MonoBehaviour>().Where(b => b.gameObject.activeSelf).ToList();
            foreach (var b in behaviours)
                if (!b.Destroyed) Send(b, "Update");
            foreach (var b in behaviours)
                foreach (var r in b.Routines.ToList())
                    if (!b.Destroyed && Now >= r.DueAt && _frame >= r.DueFrame && !Resume(r)) b.Routines.Remove(r);
        }

        /// <summary>Runs the routine to its next yield and sets when it is due again; false when it ended.</summary>
        internal static bool Resume(MonoBehaviour.Routine r)
        {
            try
            {
                if (!r.Body.MoveNext()) return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[engine] coroutine: {ex}");
                return false;
            }
            r.DueAt = Now + r.Body.Current switch
            {
                WaitForSeconds w => w.Seconds,
                WaitForSecondsRealtime w => w.Seconds,
                _ => 0f, // null and WaitForFixedUpdate
            };
            r.DueFrame = _frame + 1;
            return true;
        }

        public static void NewScene()
        {
            foreach (var go in Scene.Where(go => !go.KeepOnLoad && go.transform.parent == null).ToList()) Object.Destroy(go);
        }
    }
}
