/*
 * Shows the one pre-built vine visual whose configured angle is closest to a given direction, and
 * hides all the others.
 */
using UnityEngine;

public class MindVineRotateControl : MonoBehaviour
{
    [SerializeField] private float _floorAngle = 45f;
    [System.Serializable]
    private struct VineData
    {
        public float Angle;
        public GameObject VisualObject;
    }

    [SerializeField] private VineData[] _vineDataArray;

    protected float YRatio => Mathf.Cos(_floorAngle * Mathf.Deg2Rad);
    
    
    public void RotateVine(Vector2 dir)
    {
        if (_vineDataArray == null || _vineDataArray.Length == 0)
            return;

        // The angle is measured counterclockwise from up, with y scaled by YRatio. Example: up
        // gives 0, left gives 90, and right gives -90, which the next step turns into 270.
        float targetAngle = -Mathf.Atan2(dir.x, dir.y * YRatio) * Mathf.Rad2Deg;

        // 최단 각도를 찾기 위해 0~360 보정
        if (targetAngle < 0) targetAngle += 360f;

        float bestDiff = float.MaxValue;
        int bestIndex = 0;

        for (int i = 0; i < _vineDataArray.Length; i++)
        {
            float diff = Mathf.Abs(targetAngle - _vineDataArray[i].Angle);
            // The difference wraps around the circle. Example: a target of 350 against an entry of
            // 10 gives 340, which becomes 20.
            if (diff > 180f) diff = 360f - diff; // 최단 거리 계산

            // On a tie, the earlier entry is kept.
            if (diff < bestDiff)
            {
                bestDiff = diff;
                bestIndex = i;
            }
        }

        // 모든 비주얼 비활성화 후 best만 활성화
        for (int i = 0; i < _vineDataArray.Length; i++)
        {
            if (_vineDataArray[i].VisualObject != null)
                _vineDataArray[i].VisualObject.SetActive(i == bestIndex);
        }
    }
}
