// Stand-in for UnityEngine.UI's layout: ILayoutElement, the layout groups, RectOffset and LayoutRebuilder (a vertical group really stacks its children).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [System.Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float preferredWidth { get; }
        float preferredHeight { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        protected Vector2 m_Preferred;
        public float preferredWidth => m_Preferred.x;
        public float preferredHeight => m_Preferred.y;

        // Places the children and works out the group's preferred size.
        internal virtual void Arrange() { }
    }

    public class GridLayoutGroup : LayoutGroup { }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        // Stacks the active children from the top, each at the left inset, and sums their heights.
        internal override void Arrange()
        {
            float y = padding.top, width = 0;
            int count = 0;
            foreach (Transform t in transform)
            {
                if (t is not RectTransform c || !t.gameObject.activeInHierarchy) continue;
                var size = c.rect.size;
                c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, y, size.y);
                c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, padding.left, size.x);
                y += size.y + spacing;
                width = Mathf.Max(width, size.x);
                count++;
            }
            if (count > 0) y -= spacing;
            m_Preferred = new Vector2(padding.left + width + padding.right, y + padding.bottom);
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
    }
}
