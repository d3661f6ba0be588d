// Stand-in for Unity's scene components and scene loading (not Unity; nothing is rendered): sprites,
// cameras, particles that end by themselves, the animator's show state, and scenes that the player
// builds in code for each build index.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class SpriteRenderer : Behaviour
    {
        public Color color;
    }

    public class Collider2D : Behaviour { }

    public class Camera : Behaviour { }

    public class GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public class GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystem : Component
    {
        Gradient gradient = new Gradient();
        float age;
        internal float duration = 1f;

        public struct MinMaxGradient
        {
            public Gradient gradient { get; private set; }
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem system;

            public MinMaxGradient color
            {
                get { return new MinMaxGradient(system.gradient); }
                set { system.gradient = value.gradient; }
            }
        }

        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule { system = this }; } }

        internal void SetGradient(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { gradient.SetKeys(colorKeys, alphaKeys); }

        internal override Component Clone()
        {
            var copy = (ParticleSystem)base.Clone();
            copy.gradient = new Gradient();
            copy.gradient.SetKeys((GradientColorKey[])gradient.colorKeys.Clone(), (GradientAlphaKey[])gradient.alphaKeys.Clone());
            return copy;
        }

        // Stop action Destroy: a system that does not loop removes its object when it ends.
        internal override void Tick(float deltaTime)
        {
            age += deltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public struct AnimatorStateInfo { }

    public class StateMachineBehaviour : Object
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    /// <summary>
    /// A bool parameter leads from the default state into one state when true and back when false;
    /// entering that state shows its object and calls its behaviours' OnStateEnter on the animator's
    /// next update.
    /// </summary>
    public class Animator : Behaviour
    {
        Dictionary<string, bool> bools = new Dictionary<string, bool>();
        internal string stateParameter;
        internal List<StateMachineBehaviour> stateBehaviours = new List<StateMachineBehaviour>();
        internal GameObject stateObject;
        bool inState;

        /// <summary>
        /// Any name is stored, even one the animator has no parameter for; Unity instead warns that
        /// the parameter does not exist.
        /// </summary>
        public void SetBool(string name, bool value) { bools[name] = value; }

        internal override void Tick(float deltaTime)
        {
            bool wanted = stateParameter != null && bools.TryGetValue(stateParameter, out bool v) && v;
            if (wanted == inState) return;
            inState = wanted;
            if (stateObject != null) stateObject.SetActive(wanted);
            if (wanted)
                foreach (StateMachineBehaviour behaviour in stateBehaviours)
                    behaviour.OnStateEnter(this, new AnimatorStateInfo(), 0);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Has no members, unlike Unity's Scene, which carries the scene's name, build index and
    /// handle.
    /// </summary>
    public struct Scene { }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static Dictionary<int, Action> builders = new Dictionary<int, Action>();
        static List<(int index, AsyncOperation operation)> pending = new List<(int, AsyncOperation)>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// An index with no builder still gives an operation here, and the missing key only throws
        /// once the load activates; Unity logs an error and returns null for a build index it does
        /// not have.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            var operation = new AsyncOperation { progress = 0f };
            pending.Add((sceneBuildIndex, operation));
            return operation;
        }

        // Progress reaches 0.9 on the next frame and waits there for allowSceneActivation.
        internal static void ActivatePending()
        {
            foreach (var load in pending.ToArray())
            {
                if (load.operation.progress < 0.9f)
                    load.operation.progress = 0.9f;
                else if (load.operation.allowSceneActivation)
                {
                    pending.Remove(load);
                    Load(load.index);
                    load.operation.progress = 1f;
                    load.operation.isDone = true;
                }
            }
        }

        // Every root not kept by DontDestroyOnLoad goes; the scene's objects wake, then sceneLoaded fires.
        internal static void Load(int index)
        {
            foreach (GameObject root in Engine.roots.ToArray())
                if (!root.persistent) root.DestroyTree();
            int firstNew = Engine.roots.Count;
            Engine.deferAwake = true;
            try { builders[index](); }
            finally { Engine.deferAwake = false; }
            foreach (GameObject root in Engine.roots.GetRange(firstNew, Engine.roots.Count - firstNew))
                Engine.Activated(root);
            // Handlers get an empty Scene value and Single mode on every load; Unity passes the
            // scene that was loaded.
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            pending.Clear();
            sceneLoaded = null;
        }
    }
}
