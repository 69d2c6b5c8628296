/*
 * Holds the designer-edited plate layouts for one wall-boss pattern. Each entry pairs a plate with
 * an offset from this object and, for moving plates, a movement shape, start ratio, speed and
 * direction. Other code reads the layouts as an array copy, along with the y-scale, duration,
 * awaken flag and health-ratio window. OnValidate clamps each offset's x into the wall width, and
 * the selection gizmo previews each plate's path and start point. The static GetRectPosition maps
 * a 0–1 ratio to a point on a rectangle's perimeter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PressurePlateInfoBehaviour : MonoBehaviour
{
    [Serializable]
    public struct PressurePlateInfo
    {
        public PressurePlate PressurePlate;
        public MovementType MovementType;
        public Vector2 Offset;
        public Vector2 MoveOffset; // Direction, rectangle
        public float Radius; // Radius for Circle
        [Range(0, 1f)]
        public float StartRatio;
        public float Speed;
        public bool IsClockwise; // clockwise or anticlockwise
        public bool IsOneWay;
    }

    /// <summary>
    /// Offsets are clamped to half of this on each side, so the default 7 allows x from -3.5 to
    /// 3.5.
    /// </summary>
    [SerializeField] float _wallWidth = 7f; // Wall Length to Boss Move to Center.

    [Header("Map Settings")]
    [Range(0.1f, 1f)]
    [SerializeField] private float _yScale = 0.64f;
    
    [SerializeField] private List<PressurePlateInfo> _pressurePlateInfos = new();
    
    /// <summary>
    /// Cache where -1 means not yet counted. It is filled on the first read of
    /// IsIncludeMovingPressurePlate and never refreshed, so later list edits are not seen.
    /// </summary>
    private int _isIncludeMovingPressurePlateCount = -1;

    [SerializeField] private float _duration = 5f;

    [Header("Health Ratio Range")]
    [SerializeField][Range(0f, 1f)] private float _minHealthRatio;
    [SerializeField][Range(0f, 1f)] private float _maxHealthRatio = 1f;

    public bool IsAwakenPattern;

    public float YScale => _yScale;
    /// <summary>
    /// Returns a copy, so callers cannot change the serialized list through it.
    /// </summary>
    public PressurePlateInfo[] GetPressurePlateInfos() => _pressurePlateInfos.ToArray();

    // 해당하는 기물이 하나라도 있는지 확인하기 위함.
    public bool IsIncludeMovingPressurePlate
    {
        get
        {
            if (_isIncludeMovingPressurePlateCount == -1)
            {
                _isIncludeMovingPressurePlateCount = 0;
                _pressurePlateInfos.ForEach(info =>
                {
                    if (info.PressurePlate is MovingPressurePlate)
                    {
                        _isIncludeMovingPressurePlateCount++;
                    }
                });
            }
            return _isIncludeMovingPressurePlateCount > 0;
        }
    }

    public float Duration => _duration;
    public float MinHealthRatio => _minHealthRatio;
    public float MaxHealthRatio => _maxHealthRatio;
    
    private void OnValidate()
    {
        for (int i = 0; i < _pressurePlateInfos.Count; i++)
        {
            // The struct is copied out, so it must be written back into the list for the clamp to
            // stick.
            PressurePlateInfo info = _pressurePlateInfos[i];
            info.Offset = new Vector2(Mathf.Clamp(info.Offset.x, -_wallWidth / 2, _wallWidth / 2), info.Offset.y);
            _pressurePlateInfos[i] = info;
        }
    }

    private void OnDrawGizmosSelected()
    {
        foreach (PressurePlateInfo info in _pressurePlateInfos)
        {
            bool isMoving = info.PressurePlate is MovingPressurePlate;
            Gizmos.color = isMoving ? Color.yellow : Color.green;
            
            Vector2 position = info.Offset +
                            (Vector2)this.transform.position;

            if (isMoving)
                switch (info.MovementType)
                {
                    case MovementType.Linear:
                        Vector2 endPoint = position + info.MoveOffset;
                        // For example, a StartRatio of 0.25 marks a point a quarter of the way
                        // toward endPoint.
                        Vector2 startPoint = Vector2.Lerp(position, endPoint, info.StartRatio);

                        Gizmos.DrawLine(position, endPoint);

                        Gizmos.color = Color.blue; DrawX(startPoint);
                        Gizmos.color = Color.yellow; DrawX(endPoint);
                        break;
                    case MovementType.Circle:
                        PressurePlateGizmoHelper.DrawWireArc2(position, Vector3.forward, 360, info.Radius, 32, YScale);

                        // For example, a StartRatio of 0.25 gives 90 degrees, placing the mark at
                        // the top of the ellipse, at position + (0, Radius * YScale).
                        float angle = info.StartRatio * 360 * Mathf.Deg2Rad;

                        Vector2 positionPoint = position + new Vector2(Mathf.Cos(angle) * info.Radius,
                            Mathf.Sin(angle) * info.Radius * YScale);

                        Gizmos.color = Color.blue;DrawX(positionPoint);;
                        break;
                    case MovementType.Rectangle:
                        // MoveOffset is used here as the rectangle's width and height, centered on
                        // the plate position.
                        Gizmos.DrawWireCube(position, info.MoveOffset);
                        Vector2 rectPosition = GetRectPosition(position, info.MoveOffset.x, info.MoveOffset.y, info.StartRatio, info.IsClockwise);
                        
                        Gizmos.color = Color.blue; DrawX(rectPosition);
                        break;
                }
            else DrawX(position);
        }
    }
    
    /// <summary>
    /// The ratio starts at the top-left corner and walks a distance of 2(w+h)·ratio along the
    /// edges: top, right, bottom, left when clockwise, or left, bottom, right, top otherwise. For
    /// w=4, h=2 and ratio 0.25, the distance is 3, giving (1,1) clockwise or (-1,-1) anticlockwise
    /// from center, and ratio 1 returns to top-left.
    /// </summary>
    public static Vector2 GetRectPosition(Vector2 center, float width, float height, float ratio, bool isClockwise)
    {
        // 직사각형의 위치 에서 시계 방향으로 이동 
        float w = width;
        float h = height;
        Vector2 topLeft = new Vector2(-w / 2, h / 2);
        Vector2 topRight = new Vector2(w / 2, h / 2);
        Vector2 bottomRight = new Vector2(w / 2, -h / 2);
        Vector2 bottomLeft = new Vector2(-w / 2, -h / 2);
        
        float totalDistance = (w + h) * 2 * ratio;
        Vector2 position = Vector2.zero;

        if (isClockwise)
        {
            if (totalDistance < w)
                position = Vector2.Lerp(topLeft, topRight, totalDistance / w);
            else if (totalDistance < w + h)
                position = Vector2.Lerp(topRight, bottomRight, (totalDistance - w) / h);
            else if (totalDistance < 2 * w + h)
                position = Vector2.Lerp(bottomRight, bottomLeft, (totalDistance - (w + h)) / w);
            else
                position = Vector2.Lerp(bottomLeft, topLeft, (totalDistance - (2 * w + h)) / h);
        }
        else
        {
            if (totalDistance < h)
                position = Vector2.Lerp(topLeft, bottomLeft, totalDistance / h);
            else if (totalDistance < h + w)
                position = Vector2.Lerp(bottomLeft, bottomRight, (totalDistance - h) / w);
            else if (totalDistance < 2 * h + w)
                position = Vector2.Lerp(bottomRight, topRight, (totalDistance - (h + w)) / h);
            else
                position = Vector2.Lerp(topRight, topLeft, (totalDistance - (2 * h + w)) / w);
        }
        return center + position;
    }
    private void DrawX(Vector2 pos)
    {
        // Half-arm length, so each X mark spans 0.4 units.
        float size = 0.2f;
        Gizmos.DrawLine(pos + new Vector2(-size, size), pos + new Vector2(size, -size));
        Gizmos.DrawLine(pos + new Vector2(-size, -size), pos + new Vector2(size, size));
    }

}
