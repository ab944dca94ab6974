/*
 * Plays a two-second death feedback on the surviving player. Play sets the countdown and starts
 * two camera shakes. Update then reapplies the zoom, vignette, saturation and contrast overrides
 * every frame, passing this GameObject to each, until the countdown runs out.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// The feedback of a teammate's death, played on the surviving player for
    /// <see cref="Duration"/> seconds. The overrides are reapplied every frame
    /// while it lasts.
    /// </summary>
    internal sealed class DeadTeammateEffect : MonoBehaviour
    {
        /// <summary>
        /// VignetteOverride is found by name through AccessTools and invoked by reflection, while
        /// the other PostProcessing overrides are called directly.
        /// </summary>
        private static readonly MethodInfo VignetteOverride = AccessTools.Method(
            typeof(PostProcessing), "VignetteOverride");

        private const float Duration = 2f;

        private float _left;
        private object[] _vignetteArgs;

        private void Awake()
        {
            object[] defaults =
            [
                Color.black, // color
                0.4f, // duration
                1f,   // rotationSpeed
                1f,   // scaleRate
                0.5f, // starting
                0.1f, // lerpSpeed
                gameObject
            ];
            // Reflection Invoke needs a value for every parameter, so the array is built once. The
            // first seven parameters take the listed values in order, and any further parameter
            // takes its declared default.
            _vignetteArgs = VignetteOverride.GetParameters()
                .Select((parameter, i) => i < defaults.Length ? defaults[i] : parameter.DefaultValue)
                .ToArray();
        }

        public void Play()
        {
            // Calling Play again while the effect is running restarts the full two seconds.
            _left = Duration;
            GameDirector.instance.CameraImpact.Shake(Duration, 0.5f);
            GameDirector.instance.CameraShake.Shake(Duration, 1f);
        }

        private void Update()
        {
            if (_left <= 0f)
            {
                return;
            }

            // On the last frame _left can drop below zero, yet the overrides are still applied for
            // that frame.
            _left -= Time.deltaTime;
            CameraZoom.Instance.OverrideZoomSet(75f, 0.1f, 0.25f, 0.25f, gameObject, 150);
            VignetteOverride.Invoke(PostProcessing.Instance, _vignetteArgs);
            PostProcessing.Instance.SaturationOverride(-50f, 1f, 0.5f, 0.1f, gameObject);
            PostProcessing.Instance.ContrastOverride(5f, 1f, 0.5f, 0.1f, gameObject);
            // The shake time scales with the frame, about 0.17 s per frame at 60 frames per
            // second.
            GameDirector.instance.CameraImpact.Shake(10f * Time.deltaTime, 0.1f);
            GameDirector.instance.CameraShake.Shake(10f * Time.deltaTime, 1f);
        }
    }
}
