/*
 * Each frame pins the camera to a fixed seated pose aimed at the table, widening the view to 95°
 * when the screen is taller than wide.
 */
using UnityEngine;

namespace CozyTable.Presentation
{
    [RequireComponent(typeof(Camera))]
    public sealed class SeatedCamera : MonoBehaviour
    {
        void LateUpdate()
        {
            var camera = GetComponent<Camera>();
            camera.fieldOfView = camera.aspect < 1 ? 95 : 54;
            transform.position = new Vector3(0, 1.95f, -2.35f);
            transform.LookAt(new Vector3(0, .7f, .55f));
        }
    }
}
