using UnityEngine;

namespace CyberGrindRoulette
{
    /// <summary>
    /// The marker that TryPickPriorityTarget puts above the priority target; it turns about its
    /// vertical axis.
    /// </summary>
    public class HoloMarkerAnimator : MonoBehaviour
    {
        public const float DegreesPerSecond = 90f;

        public void BuildVisuals()
        {
            // One red part under the marker's own object stands for the hologram's art.
            GameObject core = new GameObject("HoloMarkerCore");
            core.transform.SetParent(transform, false);
            core.AddComponent<MeshRenderer>().material.color = Color.red;
        }

        void Update()
        {
            transform.Rotate(0f, DegreesPerSecond * Time.deltaTime, 0f);
        }
    }
}
