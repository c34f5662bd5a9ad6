// Stand-in for the engine's Transform and RectTransform: the object hierarchy with positions kept
// as values; nothing is laid out or drawn.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get; set; }

        public Vector3 position
        {
            // Unity applies the parent's rotation and scale to localPosition, but here world
            // position is only the sum of the local positions.
            get => parentValue == null ? localPosition : parentValue.position + localPosition;
            set => localPosition = parentValue == null ? value : value - parentValue.position;
        }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value);
        }

        public int childCount => children.Count;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// worldPositionStays is ignored here and localPosition is always kept, whereas Unity with
        /// true adjusts it to keep the world position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentValue) return;
            var go = gameObject;
            var before = Runtime.HierarchyBehaviours(go).Where(b => b.Live).ToList();
            if (parentValue != null) parentValue.children.Remove(this);
            else go.sceneValue.Remove(go);
            parentValue = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
                go.sceneValue = newParent.gameObject.scene;
            }
            else
            {
                go.sceneValue.Add(go);
            }
            Runtime.ActiveChanged(go, before);
        }

        /// <summary>
        /// A root object gives 0 here, while Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            var list = parentValue.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        /// <summary>A child by name, or by a '/'-separated path of names.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            var p = position;
            fourCornersArray[0] = new Vector3(p.x + r.xMin, p.y + r.yMin, p.z);
            fourCornersArray[1] = new Vector3(p.x + r.xMin, p.y + r.yMax, p.z);
            fourCornersArray[2] = new Vector3(p.x + r.xMax, p.y + r.yMax, p.z);
            fourCornersArray[3] = new Vector3(p.x + r.xMax, p.y + r.yMin, p.z);
        }
    }
}
