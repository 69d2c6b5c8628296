// Stand-in for UnityEngine.UI's layout: ILayoutElement, LayoutGroup kinds and LayoutRebuilder (sizes held, children laid out by the groups).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [System.Serializable]
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        protected RectTransform rectTransform => transform as RectTransform;
        protected Vector2 m_Preferred;

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform t in transform)
                    if (t is RectTransform rt && t.gameObject.activeInHierarchy) list.Add(rt);
                return list;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public float minWidth => m_Preferred.x;
        public float preferredWidth => m_Preferred.x;
        public float flexibleWidth => -1;
        public float minHeight => m_Preferred.y;
        public float preferredHeight => m_Preferred.y;
        public float flexibleHeight => -1;
        public int layoutPriority => 0;

        // Places the children and works out the group's preferred size.
        internal abstract void Arrange();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        protected abstract int Axis { get; }

        internal override void Arrange()
        {
            int a = Axis;
            float along = a == 0 ? padding.left : padding.top, across = 0;
            var children = rectChildren;
            foreach (var c in children)
            {
                var size = c.rect.size;
                c.SetInsetAndSizeFromParentEdge(a == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, along, size[a]);
                c.SetInsetAndSizeFromParentEdge(a == 0 ? RectTransform.Edge.Top : RectTransform.Edge.Left, a == 0 ? padding.top : padding.left, size[1 - a]);
                along += size[a] + spacing;
                across = Mathf.Max(across, size[1 - a]);
            }
            if (children.Count > 0) along -= spacing;
            along += a == 0 ? padding.right : padding.bottom;
            across += a == 0 ? padding.vertical : padding.horizontal;
            m_Preferred = a == 0 ? new Vector2(along, across) : new Vector2(across, along);
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override int Axis => 0; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override int Axis => 1; }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        internal override void Arrange()
        {
            var children = rectChildren;
            int cols = constraint == Constraint.FixedColumnCount ? constraintCount
                : constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(children.Count / (float)constraintCount)
                : Mathf.Max(1, Mathf.FloorToInt((rectTransform.rect.width - padding.horizontal + spacing.x) / (cellSize.x + spacing.x)));
            cols = Mathf.Max(1, cols);
            for (int i = 0; i < children.Count; i++)
            {
                var c = children[i];
                c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, padding.left + (i % cols) * (cellSize.x + spacing.x), cellSize.x);
                c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, padding.top + (i / cols) * (cellSize.y + spacing.y), cellSize.y);
            }
            int rows = Mathf.CeilToInt(children.Count / (float)cols);
            m_Preferred = new Vector2(padding.horizontal + cols * cellSize.x + (cols - 1) * spacing.x,
                padding.vertical + rows * cellSize.y + Mathf.Max(0, rows - 1) * spacing.y);
        }
    }

    public static class LayoutRebuilder
    {
        // Lays out the groups under the rect, deepest first, so each parent sees its children's sizes.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            var groups = layoutRoot.GetComponentsInChildren<LayoutGroup>();
            for (int i = groups.Length - 1; i >= 0; i--)
                if (groups[i].isActiveAndEnabled) groups[i].Arrange();
        }

        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
