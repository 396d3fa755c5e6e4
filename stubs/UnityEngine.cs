// Plain stand-in for the Unity engine: an object tree with components, Destroy and Instantiate,
// and a bundle read from a text placeholder. No rendering, physics or frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661 // Unity compares objects by reference, with a destroyed object equal to null
namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Unity destroys at the end of the frame and keeps the parent until then; this stub marks
        /// the object destroyed and detaches it at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject) gameObject.transform.SetParent(null, false);
            if (obj is Component component) component.gameObject.components.Remove(component);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var copy = Clone((GameObject)(Object)original);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return (T)(Object)copy;
        }

        private static GameObject Clone(GameObject original)
        {
            var copy = new GameObject(original.name);
            // Components are copied member by member, so references they hold still point into the
            // original tree, whereas Unity remaps references within the copied hierarchy to the
            // copies.
            foreach (var component in original.components.Skip(1)) copy.Attach((Component)component.MemberwiseClone());
            for (int i = 0; i < original.transform.childCount; i++)
                Clone(original.transform.GetChild(i).gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Unity's messages: the stand-in sends them at once, having no frame loop.
        internal static void SendMessages(object target, params string[] messages)
        {
            foreach (var message in messages)
                target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            SendMessages(component, "Awake", "Start");
            return component;
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// includeInactive is ignored; the stub has no active state.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(Enumerable.Range(0, transform.childCount)
                .SelectMany(i => transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            SendMessages(instance, "Awake");
            return instance;
        }
    }

    // Reads the bundle's placeholder: one asset name a line; each asset is a blank object named after its file.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (var line in new StreamReader(stream).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                bundle.assets[line.Trim()] = null;
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assets.TryGetValue(name, out var asset)) return null;
            if (asset == null) assets[name] = asset = new T { name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')) };
            return (T)asset;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub; Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Mesh : Object { }

    public class Sprite : Object { }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
        public Mesh sharedMesh;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class AnimationCurve { }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
