/*
 * Turns a set of driven gears from the combined Z rotation of two driver transforms, in edit mode
 * as well as play mode. Each frame the summed angle is unwrapped into a running total, so a step
 * from 350 to 10 adds 20 rather than -340. Every listed gear then gets that total times its ratio
 * plus its own start angle. The tracking state is serialized but hidden, so it persists with the
 * object.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class TimeSkrrGearController : MonoBehaviour
{
    [SerializeField] private Transform _gearTransform;
    [SerializeField] private Transform _gear2Transform;
    
    [SerializeField, HideInInspector] private float _lastRotationZ;
    [SerializeField, HideInInspector] private float _accumulatedRotationZ;
    [SerializeField, HideInInspector] private bool _initialized;
    
    [SerializeField]
    private List<GearRotationRatio> _gearRotationRatios = new();

    private void Update()
    {
        if (_gearTransform == null || _gear2Transform == null)
        {
            // Without both drivers the state is reset, so tracking starts over once they are back.
            _initialized = false;
            return;
        }
        
        // 현재 Z축 회전값 가져오기 (0~360)
        float currentRotationZ = _gearTransform.localEulerAngles.z;
        currentRotationZ += _gear2Transform.localEulerAngles.z; // gear2의 회전값도 합산
        
        // 첫 프레임 초기화
        if (!_initialized)
        {
            _lastRotationZ = currentRotationZ;
            _accumulatedRotationZ = currentRotationZ;
            _initialized = true;
        }

        // A combined angle of about zero resets the running total, which returns every driven gear
        // to its start angle.
        if (Mathf.Approximately(currentRotationZ, 0))
        {
            _accumulatedRotationZ = 0;
            _lastRotationZ = 0;
        }

        // 회전 변화량 계산 (360도 넘어가는 경우 처리)
        float deltaRotation = Mathf.DeltaAngle(_lastRotationZ, currentRotationZ);
        
        // 누적 회전값 업데이트
        _accumulatedRotationZ += deltaRotation;
        
        // 이전 Z축 회전값 저장
        _lastRotationZ = currentRotationZ;
        
        // 각 기어에 누적 회전값 적용
        foreach (var gearData in _gearRotationRatios)
        {
            if (gearData.GearTransform == null)
                continue;
            
            // 누적 회전값에 비율을 곱하고, InitialRotationZ만큼 더하기
            float gearRotation = _accumulatedRotationZ * gearData.RotationRatio + gearData.InitialRotationZ;
            gearData.GearTransform.localEulerAngles = new Vector3(
                gearData.GearTransform.localEulerAngles.x, 
                gearData.GearTransform.localEulerAngles.y, 
                gearRotation);
        }
    }

    [System.Serializable]
    private struct GearRotationRatio
    {
        public Transform GearTransform;
        public float RotationRatio;
        public float InitialRotationZ;
    }
}
