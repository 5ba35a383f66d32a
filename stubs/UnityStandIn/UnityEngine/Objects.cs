// Stands in for Unity's object model (UnityEngine.Object, GameObject, components, assets),
// which is not on these machines. Assets are files of the project folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;

        internal string AssetPath;
        internal bool Destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public override string ToString()
        {
            return $"{name} ({GetType().FullName})";
        }

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            var xNull = x is null || x.Destroyed;
            var yNull = y is null || y.Destroyed;
            return xNull || yNull ? xNull == yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }

        public override bool Equals(object other)
        {
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            UnityStandIn.Messages.Send(instance, "OnEnable");
            return instance;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T[] GetComponents<T>()
        {
            return Components.OfType<T>().ToArray();
        }

        /// <summary>
        /// Any object without an asset path reports a scene named SampleScene, and every other
        /// object gets the default scene, whereas Unity reports the scene the object is actually
        /// loaded in.
        /// </summary>
        public Scene scene => AssetPath == null ? new Scene("SampleScene") : default;

        public Component AddComponent(Type componentType)
        {
            // This stub adds only concrete MonoBehaviour types and returns null for the rest,
            // while Unity's AddComponent also takes other Component types such as colliders.
            if (componentType == null || componentType.IsAbstract || !typeof(MonoBehaviour).IsAssignableFrom(componentType))
            {
                Debug.LogError($"AddComponent failed: {componentType} is not a MonoBehaviour that can be added.");
                return null;
            }

            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            return component;
        }
    }

    public class TextAsset : Object
    {
        public string text => File.ReadAllText(AssetPath);
    }

    public sealed class Shader : Object
    {
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
    }

    public class Font : Object
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }
}
