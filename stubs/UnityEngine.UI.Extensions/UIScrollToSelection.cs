// Stand-in for UnityEngine.UI.Extensions' UIScrollToSelection: scrolling is drawing only, so nothing moves.
namespace UnityEngine.UI.Extensions
{
    public class UIScrollToSelection : MonoBehaviour
    {
        public void ScrollToTop() { }
    }
}
