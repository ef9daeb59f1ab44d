// Stand-in for Unity's engine: RectTransform, a Transform laid out in its parent's rect by anchors, pivot, size delta
// and anchored position. Its local position follows from those (and moves with the parent's rect); a root canvas
// drives its own rect from the screen (see Canvas).
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        Vector2 anchorMinValue = new Vector2(.5f, .5f), anchorMaxValue = new Vector2(.5f, .5f);
        Vector2 pivotValue = new Vector2(.5f, .5f);
        Vector2 anchoredPositionValue;
        Vector2 sizeDeltaValue = new Vector2(100, 100);

        public Vector2 anchorMin { get { Drive(); return anchorMinValue; } set => anchorMinValue = value; }
        public Vector2 anchorMax { get { Drive(); return anchorMaxValue; } set => anchorMaxValue = value; }
        public Vector2 pivot { get { Drive(); return pivotValue; } set => pivotValue = value; }
        public Vector2 anchoredPosition { get { Drive(); return anchoredPositionValue; } set => anchoredPositionValue = value; }
        public Vector2 sizeDelta { get { Drive(); return sizeDeltaValue; } set => sizeDeltaValue = value; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDeltaValue -= offset;
                anchoredPositionValue += Vector2.Scale(offset, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDeltaValue += offset;
                anchoredPositionValue += Vector2.Scale(offset, pivotValue);
            }
        }

        /// <summary>The rect in local space: the pivot is at the origin.</summary>
        public Rect rect
        {
            get
            {
                Drive();
                var p = ParentRect();
                var size = Vector2.Scale(anchorMaxValue - anchorMinValue, p.size) + sizeDeltaValue;
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        Rect ParentRect() => parentValue is RectTransform prt ? prt.rect : new Rect(0, 0, 0, 0);

        // The point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorReference()
        {
            var p = ParentRect();
            var min = p.min + Vector2.Scale(anchorMinValue, p.size);
            var max = p.min + Vector2.Scale(anchorMaxValue, p.size);
            return min + Vector2.Scale(max - min, pivotValue);
        }

        internal override Vector3 LocalPos
        {
            get { Drive(); var r = AnchorReference() + anchoredPositionValue; return new Vector3(r.x, r.y, lp.z); }
            set { Drive(); var r = AnchorReference(); anchoredPositionValue = new Vector2(value.x - r.x, value.y - r.y); lp.z = value.z; }
        }

        internal override Vector3 LocalScale { get { Drive(); return ls; } set => ls = value; }

        // A root canvas sets its own rect from the screen each time it is read.
        void Drive()
        {
            if (parentValue != null || gameObject == null) return;
            var canvas = gameObject.GetComponent<Canvas>();
            if (canvas != null) canvas.DriveRoot(this, ref anchorMinValue, ref anchorMaxValue, ref pivotValue, ref anchoredPositionValue, ref sizeDeltaValue);
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }
    }
}
