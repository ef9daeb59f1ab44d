using Unity.Netcode;
using UnityEngine;
namespace RalteVio.Client
{
    /// <summary>Display-only copy of an avatar: networking, game scripts and colliders are stripped, lights are disabled unless kept;
    /// reseated to the ground, its lowest renderer stands at the copy's own pivot height (a prop put on the floor).</summary>
    public static class AvatarVisualCopy
    {
        public static GameObject Create(GameObject source, bool keepLights = false, bool reseatToGround = false)
        {
            // Instantiated under an inactive holder so the copy's scripts never wake up before they are stripped.
            var holder = new GameObject("VisualCopyHolder");
            holder.SetActive(false);
            var copy = Object.Instantiate(source, holder.transform);
            // NetworkBehaviours go first, before the NetworkObject they belong to is destroyed
            // further down.
            foreach (var behaviour in copy.GetComponentsInChildren<NetworkBehaviour>(true)) Object.DestroyImmediate(behaviour);
            foreach (var script in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // A destroyed component compares equal to null, so an entry already removed in an
                // earlier pass is skipped.
                if (script == null) continue;
                var type = script.GetType();
                // Only NetworkTransform* types and scripts in the RalteVio namespaces are
                // removed; other MonoBehaviours, such as UI or animation helpers, stay on the
                // copy.
                if (type.Name.StartsWith("NetworkTransform") || (type.Namespace != null && type.Namespace.StartsWith("RalteVio")))
                    Object.DestroyImmediate(script);
            }
            foreach (var networkObject in copy.GetComponentsInChildren<NetworkObject>(true)) Object.DestroyImmediate(networkObject);
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            if (!keepLights)
            {
                foreach (var light in copy.GetComponentsInChildren<Light>(true)) light.enabled = false;
            }
            // The copy is detached before the holder goes, because Destroy on the holder would
            // take its children with it.
            copy.transform.SetParent(null, false);
            Object.Destroy(holder);
            if (reseatToGround) ReseatToGround(copy);
            // Activation comes last, so Awake and OnEnable run only on what survived the
            // stripping.
            copy.SetActive(true);
            return copy;
        }

        /// <summary>Moves the copy's children up or down so that the lowest renderer bound meets the root's y; a renderer
        /// on the root itself cannot be moved apart from its pivot and is left where it is.</summary>
        static void ReseatToGround(GameObject copy)
        {
            var renderers = copy.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;
            float bottom = float.MaxValue;
            foreach (var r in renderers) bottom = Mathf.Min(bottom, r.bounds.min.y);
            float lift = copy.transform.position.y - bottom;
            if (Mathf.Abs(lift) < 0.0001f) return;
            foreach (Transform child in copy.transform) child.position += Vector3.up * lift;
        }
    }
}
