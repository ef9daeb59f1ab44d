// Stand-in for Unity's physics: a collider's world shape is kept with what it was made from (the collider's own sizes
// and, up its transform chain, each transform with its local position, rotation and scale, compared bit for bit), and
// given again while none of them changed: the same inputs make the same shape, so queries answer exactly as before.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider
    {
        internal virtual (Vector3, Vector3) Sizes => default;

        PhysicsShape memo;
        (Vector3, Vector3) memoSizes;
        readonly List<(Transform t, Vector3 p, Quaternion r, Vector3 s)> memoChain = new List<(Transform, Vector3, Quaternion, Vector3)>();

        internal PhysicsShape Shape()
        {
            var sizes = Sizes;
            int i = 0;
            bool same = memoChain.Count > 0 && Same(sizes.Item1, memoSizes.Item1) && Same(sizes.Item2, memoSizes.Item2);
            for (var t = transform; same && t != null; t = t.parentValue, i++)
            {
                same = i < memoChain.Count && ReferenceEquals(memoChain[i].t, t);
                if (same) { var m = memoChain[i]; same = Same(m.p, t.LocalPos) && Same(m.r, t.lr) && Same(m.s, t.LocalScale); }
            }
            if (same && i == memoChain.Count) return memo;
            memoChain.Clear();
            for (var t = transform; t != null; t = t.parentValue) memoChain.Add((t, t.LocalPos, t.lr, t.LocalScale));
            memoSizes = sizes;
            return memo = MakeShape();
        }

        static bool Same(float a, float b) => BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
        static bool Same(Vector3 a, Vector3 b) => Same(a.x, b.x) && Same(a.y, b.y) && Same(a.z, b.z);
        static bool Same(Quaternion a, Quaternion b) => Same(a.x, b.x) && Same(a.y, b.y) && Same(a.z, b.z) && Same(a.w, b.w);
    }
}
