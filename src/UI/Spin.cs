/*
 * Rotates its object clockwise one full turn per second, ignoring timescale.
 */
using UnityEngine;

namespace LCF.UI
{
    // Constant-rate spinner.
    public class Spin : MonoBehaviour
    {
        void Update() => transform.Rotate(0f, 0f, -360f * Time.unscaledDeltaTime);
    }
}
