// Stand-in for the Unity engine: objects, components and coroutines, written from what SOLROREL calls.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public class Object
    {
        string _name;
        public virtual string name { get { return _name; } set { _name = value; } }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be copied; a component passed here fails on the cast, while
            // Unity copies the component's GameObject and returns the matching component.
            Transform from = ((GameObject)(Object)original).transform;
            return Instantiate(original, from.position, from.rotation);
        }

        /// <summary>
        /// Copies a GameObject, its components and children into the active scene, then wakes it.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = GameObject.Copy((GameObject)(Object)original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Engine.roots.Add(copy);
            Engine.Wake(copy);
            return (T)(Object)copy;
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.Destroy();
            }
            else if (obj is Component)
            {
                ((Component)obj).Destroy();
            }
        }

        internal Object CloneMembers()
        {
            return (Object)MemberwiseClone();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public string tag = "Untagged";
        internal bool activeSelf { get; private set; }

        /// <summary>
        /// A new GameObject is a root of the active scene; Engine.CreatePrefab makes one outside it.
        /// </summary>
        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            activeSelf = true;
            transform = new Transform();
            Attach(transform);
            if (inScene)
            {
                Engine.roots.Add(this);
            }
        }

        internal bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        internal bool inScene
        {
            get { return Engine.roots.Contains(transform.root.gameObject); }
        }

        public void SetActive(bool value)
        {
            // Setting false sends no OnDisable to the components, unlike Unity.
            activeSelf = value;
            if (value)
            {
                Engine.Wake(this);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T)
                {
                    return (T)(object)c;
                }
            }
            return default(T);
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            Engine.Wake(this);
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Engine.components.Add(component);
        }

        internal static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(parent == null ? original.name + "(Clone)" : original.name, false);
            copy.tag = original.tag;
            copy.activeSelf = original.activeSelf;
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            foreach (Component c in original.components)
            {
                if (!(c is Transform))
                {
                    Component clone = (Component)c.CloneMembers();
                    clone.awoken = clone.started = clone.destroyed = false;
                    copy.Attach(clone);
                }
            }
            copy.transform.SetParent(parent);
            for (int i = 0; i < original.transform.childCount; i++)
            {
                Copy(original.transform.GetChild(i).gameObject, copy.transform);
            }
            return copy;
        }

        internal void Destroy()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                transform.GetChild(i).gameObject.Destroy();
            }
            for (int i = components.Count - 1; i >= 0; i--)
            {
                components[i].Destroy();
            }
            transform.SetParent(null);
            Engine.roots.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started, destroyed;

        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public string tag { get { return gameObject.tag; } }
        /// <summary>
        /// Only the getter is overridden, so assigning name on a component stores it in the
        /// component's own field and leaves the GameObject's name unchanged, unlike Unity, where
        /// the assignment renames the GameObject.
        /// </summary>
        public override string name { get { return gameObject.name; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal void Destroy()
        {
            if (destroyed)
            {
                return;
            }
            if (awoken)
            {
                Engine.Send(this, "OnDestroy");
            }
            destroyed = true;
            gameObject.components.Remove(this);
            Engine.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine to its first yield now; the player loop resumes it afterwards.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.Resume(new Engine.Routine { owner = this, body = routine });
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// Holds world position and rotation only; a child does not follow its parent.
    /// </summary>
    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        internal Transform parent { get; private set; }

        internal Transform()
        {
            rotation = Quaternion.identity;
        }

        public int childCount { get { return children.Count; } }

        internal Transform root { get { return parent == null ? this : parent.root; } }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            bool wasInScene = gameObject.inScene;
            if (parent != null)
            {
                parent.children.Remove(this);
            }
            else
            {
                Engine.roots.Remove(gameObject);
            }
            parent = newParent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
            else if (wasInScene)
            {
                Engine.roots.Add(gameObject);
            }
        }
    }
}
