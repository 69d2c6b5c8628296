/*
 * Lays out roulette slices by weight, picks a weighted random result, and flicks the pick point as
 * the wheel turns past slice borders. UpdatePieceData runs from Awake, OnValidate or the context
 * menu. It turns weights into ratios and start angles, pushes each data object to its piece and
 * stores the border angles in reverse order. Each frame, Update compares the wheel's z rotation
 * with the previous frame. When the wheel passes the next stored border, Update kicks the pick
 * point and moves on to the following border. GetRandomItem returns a slice and a rotation inside
 * it.
 */
using Mirror;
using System;
using UnityEngine;
using System.Linq;

namespace UI.RouletteUI
{
    [ExecuteAlways]
    public class RoulettePieces : NetworkBehaviour
    {
        public RoulettePieceData[] pieceData;

        [SerializeField] protected RoulettePickPoint pickPoint;

        [Header("Angle Settings")]
        [SerializeField, Range(-180f, 180f)] public float angleOffset;

        [Header("Edge Hit Settings")]
        [SerializeField, Range(1f, 10f)] protected float edgeHitMultiplier = 3f;

        /// <summary>
        /// Falls back to 90 when no pick point is assigned.
        /// </summary>
        public float PickPointAngle =>
            pickPoint != null ? pickPoint.transform.rotation.eulerAngles.z : 90f;

        /// <summary>
        /// Index into _lineAngles of the next border to watch. It only moves forward and wraps at
        /// the end.
        /// </summary>
        protected int _currentLineIndex = 0;

        protected float[] _lineAngles = Array.Empty<float>();
        protected float _velocity;
        protected float _previousAngle = 0f;

        void Update()
        {
            float currentAngle = transform.rotation.eulerAngles.z;
            // Signed degrees per second. It is computed before the early exits, so it stays
            // current.
            _velocity = Mathf.DeltaAngle(_previousAngle, currentAngle) / Time.deltaTime;

            if (_lineAngles.Length == 0 || pickPoint == null)
            {
                _previousAngle = currentAngle;
                return;
            }

            float pointAngle = _lineAngles[_currentLineIndex];
            float angleDelta = Mathf.DeltaAngle(_previousAngle, currentAngle);

            // Movements under 0.1 degrees are ignored, but the stored angle still follows, so tiny
            // steps are never measured as a crossing.
            if (Mathf.Abs(angleDelta) < 0.1f)
            {
                _previousAngle = currentAngle;
                return;
            }

            // The z angle falls while the wheel turns clockwise.
            bool clockwise = angleDelta < 0f;
            bool crossed = false;

            if (clockwise)
            {
                if (CrossedAngleClockwise(_previousAngle, currentAngle, pointAngle))
                    crossed = true;
            }
            else
            {
                if (CrossedAngleCounterClockwise(_previousAngle, currentAngle, pointAngle))
                    crossed = true;
            }

            if (crossed)
            {
                // A clockwise turn has negative velocity, so both signs give a positive kick; for
                // example, -200 deg/s × -0.15 = +30.
                float multiplier = clockwise ? -0.15f : 0.15f;
                pickPoint.AddVelocity(_velocity * multiplier);
                _currentLineIndex = (_currentLineIndex + 1) % _lineAngles.Length;
            }

            _previousAngle = currentAngle;
        }
        
        /// <summary>
        /// True when the target lies in (to, from] going down. For example, from 10 to 350 wraps
        /// through 0, so targets at or below 10 or above 350 count.
        /// </summary>
        private bool CrossedAngleClockwise(float fromAngle, float toAngle, float targetAngle)
        {
            fromAngle = NormalizeAngle(fromAngle);
            toAngle = NormalizeAngle(toAngle);
            targetAngle = NormalizeAngle(targetAngle);

            if (fromAngle > toAngle)
                return targetAngle <= fromAngle && targetAngle > toAngle;
            else
                return targetAngle <= fromAngle || targetAngle > toAngle;
        }
        
        /// <summary>
        /// Mirror of the clockwise test: true when the target lies in [from, to) going up, wrapping
        /// past 360 when to is smaller.
        /// </summary>
        private bool CrossedAngleCounterClockwise(float fromAngle, float toAngle, float targetAngle)
        {
            fromAngle = NormalizeAngle(fromAngle);
            toAngle = NormalizeAngle(toAngle);
            targetAngle = NormalizeAngle(targetAngle);

            if (fromAngle < toAngle)
                return targetAngle >= fromAngle && targetAngle < toAngle;
            else
                return targetAngle >= fromAngle || targetAngle < toAngle;
        }
        
        /// <summary>
        /// For example, -30 gives 330, and 725 gives 5.
        /// </summary>
        private float NormalizeAngle(float angle)
        {
            angle %= 360f;
            if (angle < 0f)
                angle += 360f;
            return angle;
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            
            if (pieceData.Length == 0)
                return;
            
            UpdatePieceData();
        }

        protected virtual void Awake()
        {
            if (pieceData.Length == 0)
                return;

            UpdatePieceData();
        }

        protected virtual void UpdatePieceData()
        {
            float totalDisplayWeight = pieceData.Sum(data => data.displayWeight);
            float totalSelectWeight = pieceData.Sum(data => data.selectWeight);

            _lineAngles = new float[pieceData.Length];

            // Slices are laid out from angleOffset. For example, weights 1, 1, 2 with offset 0
            // give starts 0, 90, 180 and ratios 0.25, 0.25, 0.5.
            float currentAngle = angleOffset;
            for (int i = 0; i < pieceData.Length; i++)
            {
                RoulettePieceData data = pieceData[i];

                // Entries without a piece get no index, ratio or angle, and they leave 0 in their
                // line slot.
                if (data.piece == null)
                {
                    Debug.LogWarning($"Piece at index {i} is null. Please assign pieces manually.");
                    continue;
                }

                data.index = (uint)i;
                data.DisplayRatio = data.displayWeight / totalDisplayWeight;
                data.SelectRatio = data.selectWeight / totalSelectWeight;
                data.Angle = currentAngle;
                currentAngle += data.DisplayRatio * 360f;
                
                data.displayPercent = data.DisplayRatio * 100f;
                data.selectPercent = data.SelectRatio * 100f;
                
                // Assigning the same object again may not make the reactive property notify, so
                // UpdateUI is also called directly.
                data.piece.Data.Value = data;
                data.piece.UpdateUI();
                
                _lineAngles[data.index] = data.Angle;
            }
            
            // Stored in reverse, so 0, 90, 180 becomes 180, 90, 0, and Update meets the borders
            // from the highest start down.
            _lineAngles = _lineAngles.Reverse().ToArray();
        }

        [ContextMenu("Update Data")]
        public virtual void UpdateData()
        {
            if (pieceData.Length == 0)
                return;
            
            UpdatePieceData();
        }
        
        public virtual (RoulettePieceData data, float angle) GetRandomItem()
        {
            if (pieceData.Length == 0)
                throw new InvalidOperationException("No piece data available");

            float totalSelectWeight = pieceData.Sum(data => data.selectWeight);
            // A float in the weight range. For example, with weights 1 and 3, a target of 2.5
            // passes the first running total of 1 and lands under 4, which picks the second entry.
            float targetWeight = UnityEngine.Random.Range(0, totalSelectWeight);
            
            float currentWeight = 0;
            RoulettePieceData selectedPiece = null;
            
            foreach (RoulettePieceData data in pieceData)
            {
                currentWeight += data.selectWeight;
                if (targetWeight <= currentWeight)
                {
                    selectedPiece = data;
                    break;
                }
            }
            
            // Falls back to the last entry if no running total reaches the target.
            if (selectedPiece == null)
                selectedPiece = pieceData[^1];
            
            float angleRange = selectedPiece.DisplayRatio * 360f ;
            float randomAngleOffset = UnityEngine.Random.Range(0, angleRange);
            
            // A point inside the slice with angleOffset taken out. For example, start 90, range
            // 90, random 30 and offset 10 give 110.
            float targetAngle = selectedPiece.Angle + randomAngleOffset - angleOffset;
            
            return (selectedPiece, targetAngle);
        }
    }
}
