/*
 * Measures how tall the character under a root transform is and provides anchor points for a
 * preview camera. The constructor looks up a child named Head once. Height re-measures at most
 * every half second of unscaled time from the tops of visible skinned meshes, and each read moves
 * a smoothed value 20% toward that measurement, so the smoothing speed depends on how often Height
 * is read. BodyCenter and FaceCenter turn a height into points above the root's position.
 */
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>Подгоняет камеру превью под фактический размер аватара. Высота считается по видимым мешам,
    /// замеряется раз в полсекунды и сглаживается.</summary>
    public sealed class AvatarFraming
    {
        private readonly Transform root;
        private Transform head;
        private float nextMeasure;
        /// <summary>
        /// -1 means Height has never been read, so the first read jumps straight to the measured
        /// value.
        /// </summary>
        private float topSmoothed = -1f;
        /// <summary>
        /// The last measured target height; 1.35 is used until the first measurement.
        /// </summary>
        private float topOffset = 1.35f;

        public AvatarFraming(Transform characterRoot)
        {
            root = characterRoot;
            if (root != null)
            {
                // Inactive children are searched too, and the first transform named Head wins.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "Head")
                    {
                        head = t;
                        break;
                    }
                }
            }
        }

        /// <summary>Низ аватара — там, где стоят ноги.</summary>
        public Vector3 Feet
        {
            get { return root != null ? root.position : Vector3.zero; }
        }

        /// <summary>Высота макушки от ног по видимым мешам.</summary>
        public float Height
        {
            get
            {
                if (root == null)
                {
                    return 1.35f;
                }

                if (Time.unscaledTime >= nextMeasure)
                {
                    nextMeasure = Time.unscaledTime + 0.5f;
                    float max = float.MinValue;
                    // Inactive objects are skipped here, and the enabled check below drops hidden
                    // renderers.
                    foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                    {
                        if (smr.enabled && smr.gameObject.activeInHierarchy)
                        {
                            max = Mathf.Max(max, smr.bounds.max.y);
                        }
                    }

                    // With no visible meshes the height is 0, which falls through to the fallback
                    // below.
                    float height = max > float.MinValue ? max - root.position.y : 0f;
                    if (height < 0.4f || height > 3f)
                    {
                        // For example, a head 1.0 above the feet gives 1.5. Without a head, 1.35
                        // is used.
                        height = head != null ? (head.position.y - root.position.y) * 1.5f : 1.35f;
                    }

                    topOffset = Mathf.Clamp(height, 0.5f, 3f);
                }

                // For example, a smoothed height of 1.2 and a target of 1.6 give 1.28 on this
                // read.
                topSmoothed = topSmoothed < 0f ? topOffset : Mathf.Lerp(topSmoothed, topOffset, 0.2f);
                return topSmoothed;
            }
        }

        public Vector3 BodyCenter(float height)
        {
            return Feet + Vector3.up * height * 0.5f;
        }

        /// <summary>Точка у лица: от головы немного вверх к макушке; без головы — на 0.8 роста.</summary>
        public Vector3 FaceCenter(float height)
        {
            Vector3 feet = Feet;
            if (head == null)
            {
                return feet + Vector3.up * height * 0.8f;
            }

            float headY = head.position.y;
            float topY = feet.y + height;
            Vector3 center = head.position;
            // For example, a head at 1.4 with a top at 1.7 gives 1.4 + 0.3 × 0.42 = 1.526. If the
            // head is above the top, the point stays at head height.
            center.y = headY + Mathf.Max(0f, topY - headY) * 0.42f;
            return center;
        }
    }
}
