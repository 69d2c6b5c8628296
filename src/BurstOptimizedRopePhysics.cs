/*
 * Provides the two Burst-compiled steps of a Verlet rope: advancing one segment from its last
 * displacement plus an eased acceleration, and pulling a neighbour pair back toward a rest length
 * by moving both ends equally.
 */
using Unity.Burst;
using Unity.Mathematics;
using System.Runtime.CompilerServices;

/// <summary>
/// Burst 컴파일러를 통한 줄 물리 시뮬레이션 최적화 구현 예제
/// </summary>
[BurstCompile(FloatPrecision = FloatPrecision.Low, FloatMode = FloatMode.Fast)]
public static class BurstOptimizedRopePhysics
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [BurstCompile(FloatPrecision = FloatPrecision.Low, FloatMode = FloatMode.Fast)]
    public static void UpdateSegment(
        ref RopeSegment segment,
        ref float3 gravityVector,
        float dampenedResist,
        float deltaTime)
    {
        // 이전 프레임 대비 이동량 (감쇠 적용된 속도)
        float3 velocity = (segment.CurrentPos - segment.PreviousPos) * dampenedResist;

        // Verlet 적분 업데이트
        segment.PreviousPos = segment.CurrentPos;

        // 중력 가속도 업데이트 (보간)
        float3 updatedAcceleration = math.lerp(
            segment.Acceleration,
            gravityVector,
            deltaTime
        );
        // Acceleration eases toward gravityVector with deltaTime as the lerp fraction, so a 0.02
        // step moves it 2% of the way per call and any extra acceleration stored earlier fades
        // gradually.
        segment.Acceleration = updatedAcceleration;
        segment.CurrentPos += velocity + updatedAcceleration * (deltaTime * deltaTime);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [BurstCompile(FloatPrecision = FloatPrecision.Low, FloatMode = FloatMode.Fast)]
    public static void ApplyConstraint(
        ref RopeSegment segmentA,
        ref RopeSegment segmentB,
        float distancePerSegment,
        float stiffness)
    {
        float3 delta = segmentB.CurrentPos - segmentA.CurrentPos;
        float currentDistance = math.length(delta);

        if (currentDistance <= float.Epsilon)
            return;

        // 제약 조건 적용
        float difference = (currentDistance - distancePerSegment) / currentDistance;
        // Example: ends 0.15 apart with rest 0.1 give difference 1/3; at stiffness 1 each end
        // moves a sixth of delta inward, restoring exactly 0.1.
        float3 correction = delta * difference * stiffness;

        // 위치 보정
        segmentA.CurrentPos += correction * 0.5f;
        segmentB.CurrentPos -= correction * 0.5f;
    }
}
