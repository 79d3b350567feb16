// Stand-in for Unity's Animator, Avatar and RuntimeAnimatorController: settings and parameters held, no clips played.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class Avatar : Object
    {
        protected Avatar() { }
    }

    public class RuntimeAnimatorController : Object
    {
        protected RuntimeAnimatorController() { }
    }

    public class Animator : Behaviour
    {
        static readonly Dictionary<string, int> hashes = new Dictionary<string, int>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        protected Animator() { }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;

        // A stable id per name, so the name and its hash address the same parameter.
        public static int StringToHash(string name)
        {
            lock (hashes)
            {
                if (!hashes.TryGetValue(name, out int id))
                {
                    id = hashes.Count + 1;
                    hashes[name] = id;
                }
                return id;
            }
        }

        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;

        // Moves the parameter toward the value, closing the gap over about dampTime seconds.
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            if (dampTime <= 0f)
            {
                floats[id] = value;
                return;
            }
            float current = GetFloat(id);
            floats[id] = Mathf.Lerp(current, value, deltaTime / dampTime);
        }
    }
}
