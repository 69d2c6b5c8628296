/*
 * Lays out a stigma roulette wheel from weighted piece data and picks weighted results.
 * UpdatePieceData turns display weights into each piece's start angle and span and keeps the start
 * angles as boundary lines. On the server it also draws ids per stigma type and sends them through
 * RpcSetStigmaId; the server repeats this after spawn and for each client that becomes ready.
 * Update watches the wheel's z rotation and, on crossing the next boundary, pushes the pick point
 * by a share of the angular speed. GetRandomItem chooses a piece by select weight and returns the
 * rotation that puts it under the pick point.
 */
using System.Collections.Generic;
using Data.Items;
using Data.RoulettePieces;
using Data.Stigma;
using Data.Weapons;
using Mirror;
using Stigma;
using ZLinq;
using UnityEngine;

namespace UI.RouletteUI
{
    [ExecuteAlways]
    public class StigmaRoulettePieces : RoulettePieces
    {
        public StigmaRoulettePieceData[] stigmaPieceData;

        /// <summary>
        /// The layout is computed on wake, and under ExecuteAlways in edit mode too; an empty array
        /// skips it.
        /// </summary>
        protected override void Awake()
        {
            if (stigmaPieceData.Length == 0) return;

            UpdatePieceData();
        }

        private void Update()
        {
            var currentAngle = transform.rotation.eulerAngles.z;
            // Signed angular speed in degrees per second, updated even on frames that skip the
            // crossing check.
            _velocity = Mathf.DeltaAngle(_previousAngle, currentAngle) / Time.deltaTime;

            if (_lineAngles.Length == 0 || pickPoint == null)
            {
                _previousAngle = currentAngle;
                return;
            }

            var targetLine = _lineAngles[_currentLineIndex];
            var diff = Mathf.DeltaAngle(_previousAngle, currentAngle);

            // Frames that move less than 0.1 degrees still update the previous angle but are never
            // checked for crossings.
            if (Mathf.Abs(diff) < 0.1f)
            {
                _previousAngle = currentAngle;
                return;
            }

            var isClockwise = diff < 0;
            var crossed = false;

            if (isClockwise)
            {
                if (CrossedAngleClockwise(_previousAngle, currentAngle, targetLine))
                {
                    crossed = true;
                }
            }
            else
            {
                if (CrossedAngleCounterClockwise(_previousAngle, currentAngle, targetLine))
                {
                    crossed = true;
                }
            }

            if (crossed)
            {
                // _velocity has the same sign as diff, so both products are non-negative; at 400
                // degrees per second in either direction the pick point gets 60.
                var multiplier = isClockwise ? -0.15f : 0.15f;
                pickPoint.AddVelocity(_velocity * multiplier);

                // The watched boundary wraps after the last; with lines [180, 90, 0], a falling z
                // angle meets them in that order.
                _currentLineIndex = (_currentLineIndex + 1) % _lineAngles.Length;
            }

            _previousAngle = currentAngle;
        }

        /// <summary>
        /// Checks whether the target lies in the arc swept by a falling angle. From 100 to 80 the
        /// arc is (80, 100], so 90 is crossed. From 10 to 350 the sweep passes 0, so targets at or
        /// below 10 or above 350, such as 5 or 355, are crossed while 180 is not.
        /// </summary>
        private bool CrossedAngleClockwise(float fromAngle, float toAngle, float targetAngle)
        {
            fromAngle = NormalizeAngle(fromAngle);
            toAngle = NormalizeAngle(toAngle);
            targetAngle = NormalizeAngle(targetAngle);

            if (fromAngle > toAngle)
            {
                return targetAngle <= fromAngle && targetAngle > toAngle;
            }
            else
            {
                return targetAngle <= fromAngle || targetAngle > toAngle;
            }
        }

        /// <summary>
        /// Mirror of the clockwise test for a rising angle. The arc is [from, to), or, when the
        /// sweep passes 0 as from 350 to 10, any target at or above 350 or below 10.
        /// </summary>
        private bool CrossedAngleCounterClockwise(float fromAngle, float toAngle, float targetAngle)
        {
            fromAngle = NormalizeAngle(fromAngle);
            toAngle = NormalizeAngle(toAngle);
            targetAngle = NormalizeAngle(targetAngle);

            if (fromAngle < toAngle)
            {
                return targetAngle >= fromAngle && targetAngle < toAngle;
            }
            else
            {
                return targetAngle >= fromAngle || targetAngle < toAngle;
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -30 stays -30 and is then shifted to 330, while
        /// 725 becomes 5.
        /// </summary>
        private float NormalizeAngle(float angle)
        {
            angle = angle % 360f;
            if (angle < 0)
                angle += 360f;
            return angle;
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            if (stigmaPieceData.Length == 0) return;
            UpdatePieceData();
        }

        /// <summary>
        /// Each ratio is the weight over the total. Display weights 1, 1, 2 give ratios 0.25, 0.25,
        /// 0.5, start angles 0, 90, 180 and percents 25, 25, 50. Select weights fill SelectRatio
        /// and selectPercent the same way.
        /// </summary>
        protected override void UpdatePieceData()
        {
            var totalDisplayWeight = stigmaPieceData.Sum(data => data.displayWeight);
            var totalSelectWeight = stigmaPieceData.Sum(data => data.selectWeight);

            _lineAngles = new float[stigmaPieceData.Length];

            var cumulativeAngle = 0f;
            for (var i = 0; i < stigmaPieceData.Length; i++)
            {
                var data = stigmaPieceData[i];
                // An entry without a piece keeps its earlier computed fields and does not advance
                // the cumulative angle; its line slot stays at 0.
                if (data.piece == null)
                {
                    Debug.LogWarning($"Stigma Piece at index {i} is null. Please assign pieces manually.");
                    continue;
                }

                data.index = (uint)i;
                data.DisplayRatio = data.displayWeight / totalDisplayWeight;
                data.SelectRatio = data.selectWeight / totalSelectWeight;
                data.Angle = cumulativeAngle;
                cumulativeAngle += data.DisplayRatio * 360f;

                data.displayPercent = data.DisplayRatio * 100f;
                data.selectPercent = data.SelectRatio * 100f;

                data.piece.Data.Value = data;

                _lineAngles[data.index] = data.Angle;
            }

            if (NetworkServer.active)
            {
                var typeToIndices = new Dictionary<StigmaType, List<int>>();
                for (var i = 0; i < stigmaPieceData.Length; i++)
                {
                    var data = stigmaPieceData[i];
                    if (!typeToIndices.TryGetValue(data.type, out var list))
                    {
                        list = new List<int>();
                        typeToIndices[data.type] = list;
                    }
                    list.Add(i);
                }

                foreach (var kv in typeToIndices)
                {
                    var type = kv.Key;
                    var indices = kv.Value;
                    if (NetworkSingleton<StigmaHolder>.IsExist)
                    {
                        var uniqueRandomIds = NetworkSingleton<StigmaHolder>.Instance.GetRandomStigmasByType(indices.Count, type).ToArray();
                        for (var i = 0; i < indices.Count; i++)
                        {
                            var arrayIndex = indices[i];
                            // When fewer ids come back than there are pieces of that type, the
                            // extra pieces keep whatever stigmaId they already had.
                            var id = (uniqueRandomIds.Length > i) ? uniqueRandomIds[i] : null;
                            if (!string.IsNullOrEmpty(id))
                            {
                                var data = stigmaPieceData[arrayIndex];
                                data.stigmaId = id;
                                if (data.piece is StigmaRoulettePiece)
                                {
                                    RpcSetStigmaId(arrayIndex, id);
                                }
                            }
                        }
                    }
                }
            }

            // Reversed so the boundaries run from the last start angle down to 0; for example, [0,
            // 90, 180] becomes [180, 90, 0].
            _lineAngles = _lineAngles.Reverse().ToArray();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!isServer) return;
            // The ids drawn in Awake went out before the object was spawned, so they are sent
            // again now, and again for each client that gets ready later.
            SendStigmaIds(null);
            CustomNetworkManager.OnServerClientReadyEvent += SendStigmaIds;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            CustomNetworkManager.OnServerClientReadyEvent -= SendStigmaIds;
        }

        /// <summary>
        /// The connection argument is not used. Each call broadcasts every assigned id to all
        /// clients, including clients that already have it.
        /// </summary>
        private void SendStigmaIds(NetworkConnectionToClient connection)
        {
            for (var i = 0; i < stigmaPieceData.Length; i++)
            {
                if (!string.IsNullOrEmpty(stigmaPieceData[i].stigmaId) && stigmaPieceData[i].piece is StigmaRoulettePiece)
                    RpcSetStigmaId(i, stigmaPieceData[i].stigmaId);
            }
        }

        [ClientRpc]
        public void RpcSetStigmaId(int index, string id)
        {
            if (index < 0 || index >= stigmaPieceData.Length) return;
            if (stigmaPieceData[index].piece is StigmaRoulettePiece piece)
            {
                piece.SetStigmaId(id);
            }
        }

        [ContextMenu("Update Data")]
        public void UpdateData()
        {
            if (stigmaPieceData.Length == 0) return;

            UpdatePieceData();
        }

        public override (RoulettePieceData data, float angle) GetRandomItem()
        {
            if (stigmaPieceData.Length == 0) throw new System.InvalidOperationException("No piece data available");

            var totalSelectWeight = stigmaPieceData.Select(data => data.selectWeight).Sum();
            // Weighted pick: with select weights 1 and 3, the draw spans 0 to 4; draws up to 1
            // choose the first entry and larger draws the second.
            var randomWeight = UnityEngine.Random.Range(0f, totalSelectWeight);

            var currentWeight = 0f;
            StigmaRoulettePieceData targetData = null;

            foreach (var data in stigmaPieceData)
            {
                currentWeight += data.selectWeight;
                if (randomWeight <= currentWeight)
                {
                    targetData = data;
                    break;
                }
            }

            if (targetData == null)
                targetData = stigmaPieceData[^1];

            var angleRange = targetData.DisplayRatio * 360f;
            var randomAngle = UnityEngine.Random.Range(0f, angleRange);

            var pieceFinalAngle = targetData.Angle + randomAngle - angleOffset;
            // The result rotates a random spot inside the chosen piece under the pick point, or
            // under 90 degrees when there is no pick point. Start 90, span 90, spot 30 and
            // angleOffset 0 give 120, and with the pointer at 90 the result is -30.
            var offsetAngle = (pickPoint != null ? pickPoint.transform.rotation.eulerAngles.z : 90f) - pieceFinalAngle;

            return (targetData, offsetAngle);
        }
    }
}
