/*
 * Finds, in the editor, the nearest ShadowRoot among a node's ancestors, caching it in Root, and
 * when selected draws a small sphere at that root's position raised by offsetY.
 */
using UnityEngine;

[ExecuteAlways]
public class ShadowRoot : MonoBehaviour
{
    [SerializeField] private float offsetY;
    
    protected ShadowRoot Root;
    public Vector3 Offset => Vector3.up * offsetY;

    protected ShadowRoot FindShadowRoot()
    {
        var t = transform;
        if (t.parent == null)
            return this;
        // The search starts at the parent, so a node never finds itself; with no ancestor root it
        // returns itself.
        for (var node = t.parent; node != null; node = node.parent)
        {
            var tree = node.GetComponent<ShadowRoot>();
            if (tree != null)
            {
                Root = tree;
                return Root;
            }
        }

        return this;
    }

    private void OnDrawGizmosSelected()
    {
        var value = FindShadowRoot();
        if (value == null)
            return;
        
        Gizmos.color = Color.white;
        Gizmos.DrawSphere(value.transform.position + value.Offset, 0.05f);
    }
}
