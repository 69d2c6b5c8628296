/*
 * Aims a boss hand by choosing and posing one of several fist sprites for the current angle.
 * SetDir interpolates curRotate toward targetRotate and maps the angle into a hand-relative frame
 * that depends on the flip state. ActiveFistByCurType picks the configured pose of the current
 * FistType whose angle is nearest, shows only that object, and switches between the rock and paper
 * shadows. The sub-transform is then blended between that pose's min and max connection values,
 * based on where the angle falls between the midpoints with the neighbouring poses. Angles pass
 * through an ellipse mapping flattened by the cosine of _floorAngle. ExecuteAlways lets the editor
 * preview _preViewAngle.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

[ExecuteAlways]
public class MrFistWatch : BossWatch, IPoolable
{
    [SerializeField] private Transform _subRotateTransform;
    
    [SerializeField] private GameObject _rockShadow;
    [SerializeField] private GameObject _paperShadow;

    /// <summary>
    /// Angle previewed in the editor. OnValidate sets it as the target, and Update snaps to it.
    /// </summary>
    [Range(-90, 90), SerializeField] private float _preViewAngle;
    
    private FistType _curFistType = FistType.Rock;
    [Serializable]
    private struct FistInfo
    {
        public FistType FistType;
        public float Rotate;
        public Transform Object;
        /// <summary>
        /// The Min values apply at the midpoint with the left neighbour and the Max values at the
        /// midpoint with the right neighbour.
        /// </summary>
        public Vector3 MinConnectPos;
        public float MinConnectAngle;
        public Vector3 MaxConnectPos;
        public float MaxConnectAngle;
    }

    public enum FistType
    {
        Rock,
        Scissors,
        Paper,
        Dead,
        DeadEmpty
    }
    
    [SerializeField] private float _gizmoRange = 2f;
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private List<FistInfo> _fistInfos = new List<FistInfo>();
    
    /// <summary>
    /// Scales the sine part by YRatio. With a 45° floor, YRatio is about 0.707, so 45° becomes
    /// atan2(0.5, 0.707), about 35.3°, while 0° and 90° are unchanged.
    /// </summary>
    public float ConvertAngleToEllipse(float angle)
    {
        float angleRad = angle * Mathf.Deg2Rad;
        float x = Mathf.Cos(angleRad);
        return Mathf.Atan2(Mathf.Sin(angleRad) * YRatio, x) * Mathf.Rad2Deg;
    }
    
    /// <summary>
    /// Reverses ConvertAngleToEllipse by dividing instead of multiplying, so 35.3° maps back to
    /// 45°.
    /// </summary>
    public float InverseConvertAngleToEllipse(float angle)
    {
        float angleRad = angle * Mathf.Deg2Rad;
        float x = Mathf.Cos(angleRad);
        return Mathf.Atan2(Mathf.Sin(angleRad) / YRatio, x) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// A floor angle of 0 gives 1, which means no flattening.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    
    private void Update()
    {
        if (Application.isEditor && !Application.isPlaying)
        {
            // Time 1 jumps straight to targetRotate, with no animation while editing.
            SetDir(1f);
        }
    }

    protected override void OnValidate()
    {
        if (Application.isPlaying)
            return;
        
        // Uses the equivalent of the preview angle nearest curRotate, so the hand does not spin a
        // full turn. For example, curRotate 350 and a preview of −10 give 350.
        var startD = curRotate + Mathf.DeltaAngle(curRotate, _preViewAngle);
        
        if (targetRotate == startD)
            return;
        
        targetRotate = startD;
        startRotation = curRotate;
        progress = 0f;
    }
    
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        GizmosExtensions.DrawWireArc2(transform.position, new Vector3(-1, 0, 0), 180, _gizmoRange, 8, YRatio);
    }

    [SerializeField] private bool isLeftHand = false;
    public bool IsLeftHand => isLeftHand;
    
    public void SetCurFistType(FistType fistType)
    {
        _curFistType = fistType;

        // Wraps the angle into [−270, 90) by adding 270, taking it modulo 360 and subtracting 270
        // again. For example, 300 becomes −60 and 100 becomes −260.
        var rotate = curRotate;
        rotate += 360 - 90;
        rotate = Mathf.Repeat(rotate, 360);
        rotate -= 360 - 90;
        
        // A mirrored hand negates the angle, and an unmirrored one turns it by 180°, so that fist
        // angles are read in the hand's own frame.
        if (ScaleController.IsFlipped)
        {
            rotate = -rotate;
        }
        else
        {
            rotate += 180f;
        }

        var fistInfo = ActiveFistByCurType(rotate);
        if (fistInfo.Object == null)
        {
            Debug.LogError("No Fist Object for type: " + fistType);
            return;
        }
        
        if (_curFistType == FistType.Paper)
        {
            // Paper sets the mirror from the data. It is on exactly when one of isInvert and
            // IsLeftHand is true.
            ScaleController.IsFlipped = (!isInvert ^ !IsLeftHand);
        }

        // These types use a fixed pose, so the offset and rotations are cleared.
        if (_curFistType is FistType.Paper or FistType.Dead or FistType.DeadEmpty)
        {
            _subRotateTransform.localPosition = Vector3.zero;
            _subRotateTransform.localRotation = Quaternion.identity;

            if (renderRoot != null)
            {
                renderRoot.localRotation = Quaternion.identity;
            }
        }
    }

    protected override void SetDir(float time)
    {
        // time is the interpolation factor from startRotation to targetRotate. curRotate keeps the
        // unwrapped value.
        float rotate = Mathf.Lerp(startRotation, targetRotate, time);
        
        curRotate = rotate;
        
        rotate += 360 - 90;
        rotate = Mathf.Repeat(rotate, 360);
        rotate -= 360 - 90;
        
        if (ScaleController.IsFlipped)
        {
            rotate = -rotate;
        }
        else
        {
            rotate += 180f;
        }
        var fistInfo = ActiveFistByCurType(rotate);

        if (fistInfo.Object == null)
        {
            return;
        }

        if (_curFistType == FistType.Paper)
        {
            ScaleController.IsFlipped = (!isInvert ^ !IsLeftHand);
        }
        
        if (_curFistType is FistType.Paper or FistType.Dead or FistType.DeadEmpty)
        {
            _subRotateTransform.localPosition = Vector3.zero;
            _subRotateTransform.localRotation = Quaternion.identity;

            if (renderRoot != null)
            {
                renderRoot.localRotation = Quaternion.identity;
            }

            return;
        }

        Flip();
        
        var adjacentFistInfo = GetAdjacentAngle(fistInfo);
        float leftMidRotate = (adjacentFistInfo.Item1.Rotate + fistInfo.Rotate) / 2;

        float rightMidpoint = ConvertAngleToEllipse((adjacentFistInfo.Item2.Rotate + fistInfo.Rotate) / 2);
        float leftMidpoint = ConvertAngleToEllipse(leftMidRotate);

        // InverseLerp clamps the result to 0–1. For example, with a pose at 0°, neighbours at ±40°
        // and a YRatio of 1, the midpoints are −20° and 20°, so a rotate of 10 gives 0.75.
        float lerpValue = Mathf.InverseLerp(leftMidpoint, rightMidpoint, rotate);

        float targetAngle = Mathf.Lerp(fistInfo.MinConnectAngle, fistInfo.MaxConnectAngle, lerpValue);
        Vector3 pos = Vector3.Lerp(fistInfo.MinConnectPos, fistInfo.MaxConnectPos, lerpValue);
        
        _subRotateTransform.localPosition = pos;
        _subRotateTransform.localRotation = Quaternion.Euler(0, 0, ConvertAngleToEllipse(-fistInfo.Rotate) + targetAngle);
        
        if (renderRoot != null)
        {
            renderRoot.localRotation = Quaternion.Euler(0, 0, rotate);
        }
    }
    
    /// <summary>
    /// Finds the nearest pose of the same type on each side within 90°. Where a side has none, the
    /// fixed angles −90° or 90° stand in for it.
    /// </summary>
    private (FistInfo, FistInfo) GetAdjacentAngle(FistInfo fistInfo)
    {
        FistInfo right = new FistInfo();
        FistInfo left = new FistInfo();
        float minPositiveDelta = Mathf.Infinity;
        float maxNegativeDelta = Mathf.NegativeInfinity;
        left.Rotate = -90f;
        right.Rotate = 90f;

        foreach (var info in _fistInfos)
        {
            if (info.Object == fistInfo.Object || info.FistType != _curFistType)
                continue;

            float delta = Mathf.DeltaAngle(fistInfo.Rotate, info.Rotate);

            if (Mathf.Abs(delta) > 90f)
                continue;

            if (delta > 0)
            {
                if (delta < minPositiveDelta)
                {
                    right = info;
                    minPositiveDelta = delta;
                }
            }
            else
            {
                if (delta > maxNegativeDelta)
                {
                    left = info;
                    maxNegativeDelta = delta;
                }
            }
        }

        return (left, right);
    }

    /// <summary>
    /// Returns the two direction vectors bounding the range that the matching pose covers. The side
    /// is taken from the sign of direction.x rather than the flip state, and no objects are
    /// switched. Each midpoint is pulled 1% of the span toward the other, so both bounds fall
    /// inside the range.
    /// </summary>
    public (Vector2 min, Vector2 max) GetMinMaxAngle(Vector2 direction)
    {
        var rotate = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

        var finalRotate = (curRotate + Mathf.DeltaAngle(curRotate, rotate));
        finalRotate += 360 - 90;
        finalRotate = Mathf.Repeat(finalRotate, 360);
        finalRotate -= 360 - 90;
       
        var isLeft = direction.x < 0;

        if (!isLeft)
        {
            finalRotate = -finalRotate;
        }
        else
        {
            finalRotate += 180f;
        }
        
        var fistInfo = ActiveFistByCurType(finalRotate, true);

        if (fistInfo.Object == null)
            return (Vector2.zero, Vector2.zero);

        var adjacentFistInfo = GetAdjacentAngle(fistInfo);
        
        float leftMidpoint = ConvertAngleToEllipse((adjacentFistInfo.Item1.Rotate + fistInfo.Rotate) / 2);
        float rightMidpoint = ConvertAngleToEllipse((adjacentFistInfo.Item2.Rotate + fistInfo.Rotate) / 2);
        
        float offset = (rightMidpoint - leftMidpoint);
        rightMidpoint -= offset * 0.01f;
        leftMidpoint += offset * 0.01f;
        
        Vector2 firstVec = new Vector2(Mathf.Cos(leftMidpoint * Mathf.Deg2Rad), Mathf.Sin(leftMidpoint * Mathf.Deg2Rad));
        // Undoes the frame mapping: the left side is negated, and the right side is mirrored in y.
        firstVec = isLeft
            ? -firstVec
            : new Vector2(firstVec.x, -firstVec.y);
        
        Vector2 secondVec = new Vector2(Mathf.Cos(rightMidpoint * Mathf.Deg2Rad), Mathf.Sin(rightMidpoint * Mathf.Deg2Rad));
                
        secondVec = isLeft
            ? -secondVec
            : new Vector2(secondVec.x, -secondVec.y);
        
        return (firstVec, secondVec);
    }

    public Vector2 GetCurDirection => new Vector2(Mathf.Cos( curRotate * Mathf.Deg2Rad),
        Mathf.Sin(curRotate * Mathf.Deg2Rad));

    /// <summary>
    /// Returns the pose of the current type nearest the given angle. The comparison is made in
    /// unflattened angles. Because min starts at 180, a pose exactly opposite never matches, and an
    /// empty result has a null Object. With justValue set, nothing is shown or hidden.
    /// </summary>
    private FistInfo ActiveFistByCurType(float rotate, bool justValue = false)
    {
        FistInfo returnValue = new FistInfo();
        float min = 180;

        // Paper shows the paper shadow, and every other type shows the rock shadow.
        if (justValue == false) // 실제효과
        {
            if (_curFistType == FistType.Paper)
            {
                _rockShadow.SetActive(false);
                _paperShadow.SetActive(true);
            }
            else if (_curFistType == FistType.Dead)
            {
                _rockShadow.SetActive(true);
                _paperShadow.SetActive(false);
            }
            else
            {
                _rockShadow.SetActive(true);
                _paperShadow.SetActive(false);
            }
        }

        for (int  i = 0 ; i < _fistInfos.Count; i++)
        {
            if(_fistInfos[i].FistType != _curFistType)
                continue;
            
            var dist = Mathf.Abs(Mathf.DeltaAngle(InverseConvertAngleToEllipse(rotate), _fistInfos[i].Rotate));
            Debug.DrawLine(transform.position, transform.position + Quaternion.Euler(0, 0, ConvertAngleToEllipse(_fistInfos[i].Rotate)) * Vector3.right * _gizmoRange, Color.red);
            if (dist < min)
            {
                min = dist;
                returnValue = _fistInfos[i];
            }
        }

        if (returnValue.Object != null && justValue == false)
        {
            returnValue.Object.gameObject.SetActive(true);
            // Hides every other pose, including those of other types, so each entry needs an
            // Object.
            foreach (var fistInfo in _fistInfos)
                if(fistInfo.Object != returnValue.Object)
                    fistInfo.Object.gameObject.SetActive(false);
        }

        return returnValue;
    }

    public void OnSpawned()
    {
        // Resets the hand to point downward in its Rock pose when it is taken from the pool.
        ClientSetWatchDir(Vector2.down, 0, 1);
        _curFistType = FistType.Rock;
    }

    public void OnDespawned()
    {
    }


    public override bool Weaved() => true;
}
