// Stand-in for the Unity engine (UnityEngine): the Animator keeps its controller's parameters and
// their values, and its speed. No clip plays: each layer stays in its default state.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        private readonly string layer;
        private readonly string state;

        internal AnimatorStateInfo(string layer, string state)
        {
            this.layer = layer;
            this.state = state;
        }

        public bool IsName(string name)
        {
            return state != null && (name == state || name == layer + "." + state);
        }
    }

    public class Animator : Behaviour
    {
        internal AnimatorControllerParameter[] controllerParameters = new AnimatorControllerParameter[0];
        // Each layer's name and its default state.
        internal string[][] layers = new string[0][];
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;

        public AnimatorControllerParameter[] parameters
        {
            get { return controllerParameters.ToArray(); }
        }

        public int layerCount
        {
            get { return layers.Length; }
        }

        public void SetBool(string name, bool value) { bools[name] = value; }
        public bool GetBool(string name) { return bools.TryGetValue(name, out bool value) && value; }
        /// <summary>
        /// Triggers share the bool table and stay set until ResetTrigger, whereas in Unity a
        /// transition that uses a trigger clears it.
        /// </summary>
        public void SetTrigger(string name) { bools[name] = true; }
        public void ResetTrigger(string name) { bools[name] = false; }
        public bool IsInTransition(int layerIndex) { return false; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(layers[layerIndex][0], layers[layerIndex][1]); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return default; }
    }
}
