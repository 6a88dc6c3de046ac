// Stand-in for the Unity engine: only the members the plug-in and the game stand-in call.
// The host's frame loop sets Time; GameObject runs Awake and SendMessage by name, as Unity does.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup { get; set; }
        public static float deltaTime { get; set; }
    }

    public class MonoBehaviour
    {
    }

    public sealed class GameObject
    {
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            _components.Add(component);
            Run(component, "Awake");
            return component;
        }

        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour component in _components.ToArray())
            {
                Run(component, methodName);
            }
        }

        private static void Run(MonoBehaviour component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            method?.Invoke(component, null);
        }
    }
}
