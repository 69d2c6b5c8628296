/*
 * Describes a wall's width and the offsets at which pushers sit along it, clamping those offsets
 * in the editor and drawing the wall and each offset as gizmos.
 */
using System.Collections.Generic;
using UnityEngine;

public class WallInfoBehaviour : MonoBehaviour
{
    [SerializeField]
    private float _wallWidth = 7f;

    public bool IsBossWall;
    
    public float WallWidth => _wallWidth;

    public List<WallPusherFormation> WallPusherFormations = new() {};

    public WallPusherFormation[] GetWallPusherFormations()
        => WallPusherFormations.ToArray();
    private void OnValidate()
    {
        // Keeps each x offset within half the wall width, e.g. width 7 clamps x 5 to 3.5; the
        // edited copy is written back into the list.
        for (int i = 0; i < WallPusherFormations.Count; ++i)
        {
            var wallPusher = WallPusherFormations[i];
            wallPusher.Offset = new Vector2(Mathf.Clamp(wallPusher.Offset.x, -_wallWidth / 2, _wallWidth / 2), wallPusher.Offset.y);
            WallPusherFormations[i] = wallPusher;
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        var p0 = Vector3.Lerp(transform.position, transform.position, 0.35f);
        Gizmos.DrawLine(p0 + Vector3.right * _wallWidth / 2, p0 - Vector3.right * _wallWidth / 2);
        
        foreach (var wallPusher in WallPusherFormations)
        {
            DrawX(wallPusher.Offset);        
        }
    }
    /// <summary>
    /// Draws a 0.4-unit X centred on the offset from the wall's position.
    /// </summary>
    private void DrawX(Vector2 offset)
    {
        var pos = offset + (Vector2)transform.position;
        Gizmos.DrawLine(pos + Vector2.left * 0.2f + Vector2.up * 0.2f, pos - Vector2.left * 0.2f - Vector2.up * 0.2f);
        Gizmos.DrawLine(pos + Vector2.left * 0.2f - Vector2.up * 0.2f, pos - Vector2.left * 0.2f + Vector2.up * 0.2f);
    }
}
