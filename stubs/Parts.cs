// Stand-in for Unity: cameras, audio, meshes, renderers, sprites, UI, the event system and TextMesh Pro.
// They hold their values; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Camera : Behaviour { }
    public class AudioListener : Behaviour { }
    public class AudioClip : Object { }
    public class Mesh : Object { }
    public class Sprite : Object { }
    public class Canvas : Behaviour, IRectComponent { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float pitch = 1f;
        public float volume = 1f;
        public float maxDistance = 500f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Playback never stops on its own here, whereas in Unity isPlaying turns false when the
        /// clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Material
    {
        Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
    }

    public class Renderer : Component
    {
        [NonSerialized] Material own;
        public Material material => own ??= new Material();
    }

    public class SpriteRenderer : Component
    {
        public Color color = Color.white;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T arg);

    public class UnityEvent
    {
        internal List<Delegate> listeners = new List<Delegate>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => Fire();

        // A listener that takes no argument is called without it, as the inspector allows
        protected void Fire(params object[] args)
        {
            foreach (Delegate d in listeners.ToList())
            {
                try { d.DynamicInvoke(d.Method.GetParameters().Length == 0 ? null : args); }
                catch (TargetInvocationException e) { Engine.LogException(e.InnerException); }
            }
        }

        internal UnityEvent Copy(Func<Delegate, Delegate> remap)
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            copy.listeners = listeners.Select(remap).ToList();
            return copy;
        }
    }

    public class UnityEvent<T> : UnityEvent
    {
        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        public void Invoke(T arg) => Fire(arg);
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour, IRectComponent
    {
        public string text = "";
        public Color color = Color.white;
    }

    public class Image : Behaviour, IRectComponent
    {
        public Sprite sprite;
    }

    public class Button : Behaviour, IRectComponent
    {
        public bool interactable = true;
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : Behaviour, IRectComponent
    {
        float current;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float value
        {
            get => current;
            // Unity's slider clamps the value to its minValue and maxValue, but this stub accepts
            // any number.
            set { if (current != value) { current = value; onValueChanged.Invoke(value); } }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current;
        public bool pointerOverUI;
        public EventSystem() { current = this; }
        /// <summary>
        /// This returns a flag set by hand, where Unity raycasts the pointer against the UI.
        /// </summary>
        public bool IsPointerOverGameObject() => pointerOverUI;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_InputField : Behaviour, IRectComponent
    {
        /// <summary>
        /// Assigning text here fires no event, whereas the TextMesh Pro text setter raises
        /// onValueChanged.
        /// </summary>
        public string text = "";
        public UnityEvent<string> onSelect = new UnityEvent<string>();
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onDeselect = new UnityEvent<string>();
    }
}
