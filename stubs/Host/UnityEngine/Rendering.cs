// Stand-in for the engine's render pipeline hooks, HDRP camera/light data and navigation types: plain state; not the real engine.
using System;

namespace UnityEngine.Rendering
{
    public struct BitArray128
    {
        private ulong _low, _high;
        public bool this[uint index]
        {
            get => index < 64 ? (_low & (1UL << (int)index)) != 0 : (_high & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) _low = value ? _low | (1UL << (int)index) : _low & ~(1UL << (int)index);
                else _high = value ? _high | (1UL << (int)(index - 64)) : _high & ~(1UL << (int)(index - 64));
            }
        }
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        // Each frame every active, enabled camera "renders": begin then end.
        internal static void RenderCameras()
        {
            if (beginCameraRendering == null && endCameraRendering == null) return;
            foreach (var cam in Object.FindObjectsOfType<Camera>())
            {
                if (!cam.enabled) continue;
                // Both callbacks get a default ScriptableRenderContext and fire back to back with
                // nothing drawn between them, whereas Unity passes the pipeline's live context.
                beginCameraRendering?.Invoke(default, cam);
                endCameraRendering?.Invoke(default, cam);
            }
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField { AtmosphericScattering = 27, Volumetrics = 28 }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    public struct FrameSettings
    {
        private BitArray128 _bits;
        public bool IsEnabled(FrameSettingsField field) => _bits[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => _bits[(uint)field] = value;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float volumetricDimmer { get; set; } = 1f;
        internal float intensity;
        internal LightUnit unit;

        public void SetIntensity(float intensity, LightUnit unit)
        {
            // Only stores the value and unit; HDRP also converts it and applies it to the light.
            this.intensity = intensity;
            this.unit = unit;
        }

        public void CopyTo(HDAdditionalLightData data)
        {
            data.volumetricDimmer = volumetricDimmer;
            data.intensity = intensity;
            data.unit = unit;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { }
}
