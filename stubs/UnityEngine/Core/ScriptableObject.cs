// Stand-in for Unity's ScriptableObject: CreateInstance runs Awake and OnEnable as Unity does.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            // Throws on an abstract type; Unity returns null.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Engine.SendMessageTo(so, "Awake", null);
            Engine.SendMessageTo(so, "OnEnable", null);
            return so;
        }

        internal override void OnDestroyed()
        {
            Engine.SendMessageTo(this, "OnDisable", null);
            Engine.SendMessageTo(this, "OnDestroy", null);
        }
    }
}
