/*
 * Lays out the boss arena as a 2x2 grid of ground areas around the origin and links each area to
 * the boss. StumbleMapPosition yields the quadrant signs in a fixed order: top-left, top-right,
 * bottom-left, bottom-right. Initialize pairs those signs with groundAreas in array order, so the
 * array order decides which area gets which corner. In the editor, OnValidate snaps areas to their
 * quadrant centres and OnDrawGizmos outlines the same cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Prototype.Boss.StumbleBoss
{
    public class StumbleMap : MonoBehaviour
    {
        /// <summary>
        /// Initialize throws on any empty slot and on more areas than the four positions.
        /// </summary>
        [SerializeField] public GroundArea[] groundAreas = new GroundArea[4];
        [SerializeField] public Vector2 scalePerArea = Vector2.one;
        /// <summary>
        /// A cell's centre sits half a cell from the origin: scalePerArea (4,2) puts cells at
        /// (±2,±1).
        /// </summary>
        public Vector2 OffsetPerArea => scalePerArea / 2;

        private void Awake()
        {
        }

        private void OnDrawGizmos()
        {
            // 각 StumbleMapPosition에 대해 와이어프레임 정육면체 그리기
            foreach (var pos in StumbleMapPosition.AllPositions(this))
            {
                // Cells are drawn around the world origin, wherever the map object itself sits.
                var position = new Vector3(pos.X * OffsetPerArea.x, pos.Y * OffsetPerArea.y, 0);
                var scale = new Vector3(scalePerArea.x, scalePerArea.y, 0);

                // 와이어프레임 정육면체의 색상 설정
                Gizmos.color = Color.yellow;

                // 와이어프레임 정육면체 그리기
                Gizmos.DrawWireCube(position, scale);
            }
        }

        private void OnValidate()
        {
            foreach (var groundArea in groundAreas)
            {
                if (groundArea == null) continue;
                groundArea.transform.localScale = scalePerArea;
                // Only the sign of each area's current position is kept, so an area placed exactly
                // on an axis gets sign 0 and stays on that axis.
                groundArea.transform.position = new Vector3(
                    Math.Sign(groundArea.transform.position.x) * OffsetPerArea.x,
                    Math.Sign(groundArea.transform.position.y) * OffsetPerArea.y,
                    0);
            }
        }

        public void CleanUp()
        {
            foreach (var groundArea in groundAreas)
            {
                if (groundArea == null) continue;
                groundArea.CleanUp();
            }
        }

        public void Initialize(StumbleBoss stumbleBoss)
        {
            using var enumerator = StumbleMapPosition.AllPositions(this).GetEnumerator();
            foreach (var groundArea in groundAreas)
            {
                if (groundArea == null)
                {
                    throw new ArgumentException("All ground areas must be assigned.");
                }

                // Fewer than four areas are accepted, and the unused positions are ignored.
                if (!enumerator.MoveNext())
                {
                    throw new InvalidOperationException("Not enough positions provided for ground areas.");
                }

                groundArea.Initialize(enumerator.Current, stumbleBoss);
            }
        }
    }

    /// <summary>
    /// A quadrant of the map given by sign values of -1 or 1 on each axis, sized by the map it was
    /// created from.
    /// </summary>
    public readonly struct StumbleMapPosition
    {
        public readonly int X;
        public readonly int Y;
        private readonly StumbleMap _map;

        public static StumbleMapPosition TopLeft(StumbleMap map) => new(-1, 1, map);
        public static StumbleMapPosition TopRight(StumbleMap map) => new(1, 1, map);
        public static StumbleMapPosition BottomLeft(StumbleMap map) => new(-1, -1, map);
        public static StumbleMapPosition BottomRight(StumbleMap map) => new(1, -1, map);

        public static IEnumerable<StumbleMapPosition> AllPositions(StumbleMap map)
        {
            yield return TopLeft(map);
            yield return TopRight(map);
            yield return BottomLeft(map);
            yield return BottomRight(map);
        }

        private StumbleMapPosition(int x, int y, StumbleMap map)
        {
            X = x;
            Y = y;
            _map = map;
        }

        /// <summary>
        /// Example: TopRight with scalePerArea (4,2) gives (2,1), and Bounds centres a 4 by 2 box
        /// there.
        /// </summary>
        public Vector2 WorldPosition => new Vector2(X * _map.OffsetPerArea.x, Y * _map.OffsetPerArea.y);

        public Vector2 Scale => _map.scalePerArea;

        public Bounds Bounds => new Bounds(WorldPosition, Scale);
    }
}
