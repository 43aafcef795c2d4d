// Stand-in for the engine's audio, camera, light, renderer, physics and animation components: plain state; not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AudioClip : Object { }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioListener : AudioBehaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;

        /// <summary>
        /// Once set, isPlaying stays true until Stop in this stub, because no playback time passes;
        /// in Unity it turns false when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        /// <summary>Stand-in only: the clip of the last PlayOneShot on this source.</summary>
        public AudioClip lastPlayedOneShot { get; private set; }
        /// <summary>
        /// This stub plays nothing and ignores volumeScale, only recording the clip; Unity plays
        /// the clip once on this source, scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => lastPlayedOneShot = clip;
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;

        // Perspective projection of a world point: x, y in 0..1 across the view, z the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var p = Quaternion.Inverse(t.rotation) * (position - t.position);
            float half = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), aspect = (float)Screen.width / Screen.height;
            if (Math.Abs(p.z) < 1e-6f) p.z = 1e-6f;
            return new Vector3(0.5f + p.x / (2f * p.z * half * aspect), 0.5f + p.y / (2f * p.z * half), p.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float spotAngle { get; set; } = 30f;
        public LightType type { get; set; } = LightType.Point;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// This stub gives a zero-size box at the object's position; Unity gives the world-space
        /// box that encloses the collider's shape.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// This stub moves the centre and scales the size but ignores the object's rotation;
        /// Unity's bounds enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class CharacterController : Collider { }

    public class WheelCollider : Collider { }

    public class Joint : Component { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    // Rays hit box colliders only (their axis-aligned bounds); the other raycast hits nothing.
    public class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = maxDistance;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Vector3 min = box.bounds.min, max = box.bounds.max;
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float near = 0f, far = best;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) near = far + 1f; continue; }
                    float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near > far) continue;
                best = near;
                hitInfo = new RaycastHit { collider = box, point = ray.origin + ray.direction * near };
            }
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public class RuntimeAnimatorController : Object { }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    // Keeps the parameter values and the last state played; there is no controller to run.
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _values = new();
        private readonly HashSet<int> _triggers = new();
        private readonly Dictionary<int, float> _layerWeights = new();
        private readonly Dictionary<int, AnimatorStateInfo> _states = new();

        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool isInitialized => runtimeAnimatorController != null;
        /// <summary>
        /// This stub reports one layer whenever a controller is set; Unity counts the layers the
        /// controller defines.
        /// </summary>
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;
        /// <summary>
        /// Always empty in this stub, so GetParameter throws for any index; Unity lists the
        /// parameters of the assigned controller.
        /// </summary>
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];
        public int parameterCount => parameters.Length;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        // A 32-bit FNV-1a hash of the name.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
            return unchecked((int)h);
        }

        public bool GetBool(int id) => _values.TryGetValue(id, out var v) && v != 0f;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) ? v : 0f;
        public int GetInteger(int id) => (int)GetFloat(id);
        public void SetBool(int id, bool value) => _values[id] = value ? 1f : 0f;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetFloat(int id, float value) => _values[id] = value;
        public void SetInteger(int id, int value) => _values[id] = value;
        public void SetTrigger(int id) => _triggers.Add(id);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(string name) => _triggers.Remove(StringToHash(name));

        public float GetLayerWeight(int layerIndex) => _layerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => _layerWeights[layerIndex] = weight;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _states.TryGetValue(layerIndex, out var s) ? s : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorControllerParameter GetParameter(int index) => parameters[index];
        /// <summary>
        /// Always false in this stub, because there is no controller; Unity checks whether the
        /// state exists on that layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => false;
        public bool IsInTransition(int layerIndex) => false;

        public void Play(int stateNameHash, int layer, float normalizedTime)
            => _states[Math.Max(layer, 0)] = new AnimatorStateInfo { fullPathHash = stateNameHash, normalizedTime = Math.Max(normalizedTime, 0f) };

        /// <summary>
        /// This stub only adds deltaTime times speed to each played state's normalizedTime, as if
        /// every state lasted one second; Unity evaluates the controller and advances by the
        /// state's own length.
        /// </summary>
        public void Update(float deltaTime)
        {
            foreach (var k in new List<int>(_states.Keys))
            {
                var s = _states[k];
                s.normalizedTime += deltaTime * speed;
                _states[k] = s;
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
