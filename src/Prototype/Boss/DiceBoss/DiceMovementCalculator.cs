using UnityEngine;
using System.Collections.Generic;
using ZLinq;

namespace Prototype.Boss.DiceBoss
{
    /// <summary>
    /// 주사위 이동 좌표 계산 시스템 (정적 변경 불가)
    /// </summary>
    public static class DiceMovementCalculator
    {
        /// <summary>
        /// 실제 주사위 9개(3x3) 콜라이더 차지
        /// (콜라이더 반지름 기준 1.5)
        /// </summary>
        private const float DiceRadius = 1.5f;

        /// <summary>
        /// 월드 경계에서 얼마나 떨어진 자리에 최종 착지할 것인지
        /// </summary>
        private const float BoundaryPadding = 0.5f;

        /// <summary>
        /// 반사 연출을 더 극적으로 만들기 위한 추가 여유 사거리
        /// </summary>
        private const float ReflectionBonus = 2f;

        /// <summary>
        /// 주사위의 최종 이동 좌표를 계산합니다.
        /// 세갈래로 갈리는 부분에 대해서는 다각형 모서리 처리가 필요해서 무시
        /// </summary>
        /// <param name="startPosition">시작 위치</param>
        /// <param name="direction">이동 방향</param>
        /// <param name="distance">이동 거리</param>
        /// <param name="otherDicePositions">다른 주사위들의 위치 (충돌 검사용)</param>
        /// <returns>주사위가 이동할 최종 월드 포인트</returns>
        public static Vector2 CalculateMovePosition(
            Vector2 startPosition, 
            Vector2 direction, 
            float distance,
            List<Vector2> otherDicePositions = null)
        {
            Vector2 currentPosition = startPosition;
            Vector2 currentDirection = direction.normalized;
            float remainingDistance = distance;

            // 최대 5번까지 반사 가능
            for (int reflections = 0; reflections < 5 && remainingDistance > 0.01f; reflections++)
            {
                Vector2 endPoint = currentPosition + currentDirection * remainingDistance;

                // 충돌 검사
                CollisionResult? collision = null;
                
                // 1. 다른 주사위와의 충돌 검사
                if (otherDicePositions != null)
                {
                    // Dice are checked before walls. A wall is only tested when no die lies on the
                    // segment, so a die in the way takes priority.
                    collision = CheckDiceCollision(currentPosition, endPoint, otherDicePositions);
                }
                
                // 2. 경계 충돌 검사
                if (collision == null)
                {
                    collision = CheckWorldBoundCollision(currentPosition, endPoint);
                }

                if (collision != null)
                {
                    // 충돌 지점까지 이동
                    float moveDistance = Vector2.Distance(currentPosition, collision.Value.HitPoint);
                    currentPosition = collision.Value.HitPoint;
                    remainingDistance -= moveDistance;
                    
                    // 반사: 방향 벡터를 반사
                    Vector2 reflectedDirection = collision.Value.ReflectedDirection;
                    currentDirection = reflectedDirection;
                    
                    // 반사 후 추가 거리를 늘려서 3-4칸까지 굴러가는 듯한 느낌?
                    remainingDistance *= ReflectionBonus;
                }
                else
                {
                    // 충돌 없이 최종 위치에 도달
                    currentPosition = endPoint;
                    remainingDistance = 0f;
                }
            }

            // 최종 위치 보정
            currentPosition = ClampToWorldBound(currentPosition);
            
            // 다른 주사위와 겹치지 않도록 조정
            if (otherDicePositions != null)
            {
                currentPosition = ResolveOverlap(currentPosition, otherDicePositions);
            }

            return currentPosition;
        }

        /// <summary>
        /// 다른 주사위와의 충돌 검사 및 반사 계산
        /// </summary>
        private static CollisionResult? CheckDiceCollision(Vector2 start, Vector2 end, List<Vector2> otherDicePositions)
        {
            Vector2 dir = (end - start).normalized;
            float distance = Vector2.Distance(start, end);
            
            // 각 주사위에 대해 충돌 검사
            float collisionRadius = DiceRadius * 2f; // 주사위 지름
            
            CollisionResult? closestCollision = null;
            float closestDistance = float.MaxValue;
            
            // List를 for 루프로 순회
            for (int k = 0; k < otherDicePositions.Count; k++)
            {
                Vector2 diceCenter = otherDicePositions[k];
                // 자기 자신 제외
                if (Vector2.Distance(start, diceCenter) < 0.1f)
                    continue;
                
                // Ray-Circle 충돌 검사
                float? t = RayCircleIntersection(start, dir, diceCenter, collisionRadius);
                
                // Only hits ahead of the start and within this segment count. Among those, the
                // nearest one wins.
                if (t.HasValue && t.Value < distance && t.Value > 0f && t.Value < closestDistance)
                {
                    closestDistance = t.Value;
                    
                    // 충돌 지점
                    Vector2 hitPoint = start + dir * (t.Value - 0.1f); // 약간 앞에서 멈춤
                    
                    // 반사 방향 계산 (충돌 지점의 법선 벡터를 기준으로 반사)
                    Vector2 hitNormal = (hitPoint - diceCenter).normalized;
                    Vector2 reflectedDir = Vector2.Reflect(dir, hitNormal);
                    
                    closestCollision = new CollisionResult
                    {
                        HitPoint = hitPoint,
                        ReflectedDirection = reflectedDir
                    };
                }
            }
            
            return closestCollision;
        }

        /// <summary>
        /// 월드 경계와의 충돌 검사 및 반사 계산
        /// </summary>
        private static CollisionResult? CheckWorldBoundCollision(Vector2 start, Vector2 end)
        {
            Bounds bounds = WorldBound.Collider2D.bounds;
            
            // The usable area is shrunk by the padding plus the radius, so the die's centre is
            // what gets tested. That is 2 units in from each edge.
            float minX = bounds.min.x + BoundaryPadding + DiceRadius;
            float maxX = bounds.max.x - BoundaryPadding - DiceRadius;
            float minY = bounds.min.y + BoundaryPadding + DiceRadius;
            float maxY = bounds.max.y - BoundaryPadding - DiceRadius;

            Vector2 dir = (end - start).normalized;
            
            // 선분 (start, end)가 경계를 어디서 뚫는지 몀갠히 계산
            // S: start, E: end, I: intersection
            // Ray: S + t * dir, where t in [0, 1]
            
            Vector2 S = start;
            Vector2 E = end;
            
            // 경계선과의 교점 계산 (파라메트릭 방정식)
            // x=k 인 직선과의 교점: S.x + t*(E.x - S.x) = k → t = (k - S.x) / (E.x - S.x)
            
            // 좌측 경계 (x = minX)
            if (E.x < minX)
            {
                float t = (minX - S.x) / (E.x - S.x);
                if (t > 0 && t <= 1)
                {
                    float hitY = S.y + t * (E.y - S.y);
                    Vector2 hitPoint = new Vector2(minX, hitY);
                    // 좌측 경계에 수직으로 반사 (X 방향 반전)
                    Vector2 reflectedDir = new Vector2(-dir.x, dir.y);
                    return new CollisionResult { HitPoint = hitPoint, ReflectedDirection = reflectedDir };
                }
            }
            // 우측 경계 (x = maxX)
            else if (E.x > maxX)
            {
                float t = (maxX - S.x) / (E.x - S.x);
                if (t > 0 && t <= 1)
                {
                    float hitY = S.y + t * (E.y - S.y);
                    Vector2 hitPoint = new Vector2(maxX, hitY);
                    // 우측 경계에 수직으로 반사 (X 방향 반전)
                    Vector2 reflectedDir = new Vector2(-dir.x, dir.y);
                    return new CollisionResult { HitPoint = hitPoint, ReflectedDirection = reflectedDir };
                }
            }

            // 하단 경계 (y = minY)
            if (E.y < minY)
            {
                float t = (minY - S.y) / (E.y - S.y);
                if (t > 0 && t <= 1)
                {
                    float hitX = S.x + t * (E.x - S.x);
                    Vector2 hitPoint = new Vector2(hitX, minY);
                    // 하단 경계에 수직으로 반사 (Y 방향 반전)
                    Vector2 reflectedDir = new Vector2(dir.x, -dir.y);
                    return new CollisionResult { HitPoint = hitPoint, ReflectedDirection = reflectedDir };
                }
            }
            // 상단 경계 (y = maxY)
            else if (E.y > maxY)
            {
                float t = (maxY - S.y) / (E.y - S.y);
                if (t > 0 && t <= 1)
                {
                    float hitX = S.x + t * (E.x - S.x);
                    Vector2 hitPoint = new Vector2(hitX, maxY);
                    // 상단 경계에 수직으로 반사 (Y 방향 반전)
                    Vector2 reflectedDir = new Vector2(dir.x, -dir.y);
                    return new CollisionResult { HitPoint = hitPoint, ReflectedDirection = reflectedDir };
                }
            }

            return null; // 충돌 없음
        }

        /// <summary>
        /// Ray와 Circle의 교점 계산 (2차 방정식 풀이)
        /// </summary>
        /// <param name="rayOrigin">Ray의 시작점</param>
        /// <param name="rayDir">Ray의 방향 (정규화됨)</param>
        /// <param name="circleCenter">원의 중심</param>
        /// <param name="radius">원의 반지름</param>
        /// <returns>Ray 파라미터 t (가장 가까운 교점), 교점이 없으면 null</returns>
        private static float? RayCircleIntersection(Vector2 rayOrigin, Vector2 rayDir, Vector2 circleCenter, float radius)
        {
            Vector2 m = rayOrigin - circleCenter;
            float a = Vector2.Dot(rayDir, rayDir);
            float b = 2f * Vector2.Dot(m, rayDir);
            float c = Vector2.Dot(m, m) - radius * radius;
            
            float discriminant = b * b - 4f * a * c;
            
            if (discriminant < 0)
                return null; // 교점 없음
            
            float sqrtDisc = Mathf.Sqrt(discriminant);
            // Since a equals 1 for a normalized direction, t is distance along the ray. The
            // smaller positive root is the entry point. If the start is already inside the circle,
            // the exit root t2 is used.
            float t1 = (-b - sqrtDisc) / (2f * a);
            float t2 = (-b + sqrtDisc) / (2f * a);
            
            // 양수 중 가장 작은 값 반환
            if (t1 > 0)
                return t1;
            if (t2 > 0)
                return t2;
            
            return null;
        }

        /// <summary>
        /// 경계 내부로 위치 조정
        /// </summary>
        private static Vector2 ClampToWorldBound(Vector2 position)
        {
            Bounds bounds = WorldBound.Collider2D.bounds;
            // This matches the 0.5 padding plus 1.5 radius used for wall hits.
            float safeMargin = 2f; // 주사위 반경 + 여유 공간
            
            // 좌우 경계 체크
            position.x = Mathf.Clamp(position.x, 
                bounds.min.x + safeMargin, 
                bounds.max.x - safeMargin);
            
            // 상하 경계 체크
            position.y = Mathf.Clamp(position.y, 
                bounds.min.y + safeMargin, 
                bounds.max.y - safeMargin);

            return position;
        }

        /// <summary>
        /// 다른 주사위와 겹치지 않도록 조정
        /// </summary>
        private static Vector2 ResolveOverlap(Vector2 position, List<Vector2> otherDicePositions)
        {
            Vector2 resolvedPosition = position;
            // Slightly more than one diameter of 3, which leaves a small gap between dice.
            float minDistance = 3.1f; // 주사위 두 개가 겹치지 않을 최소 거리
            
            // 여러 번 반복하여 완전히 겹치지 않도록 함
            for (int iteration = 0; iteration < 10; iteration++)
            {
                bool hasOverlap = false;
                
                for (int i = 0; i < otherDicePositions.Count; i++)
                {
                    Vector2 otherPos = otherDicePositions[i];
                    float distance = Vector2.Distance(resolvedPosition, otherPos);
                    
                    // Exactly overlapping centres have no push direction of their own, so they are
                    // pushed toward the centre of the world bound instead.
                    if (distance < minDistance)
                    {
                        hasOverlap = true;
                        
                        // 겹치는 방향의 반대쪽으로 밀어냄
                        Vector2 pushDirection = distance > 0.01f
                            ? (resolvedPosition - otherPos).normalized
                            : ((Vector2)WorldBound.Collider2D.bounds.center - otherPos).normalized;
                        if (pushDirection == Vector2.zero)
                            pushDirection = Vector2.up;
                        
                        // 충분히 떨어진 위치로 조정
                        resolvedPosition = otherPos + pushDirection * minDistance;
                        
                        // 경계 내부로 다시 조정
                        resolvedPosition = ClampToWorldBound(resolvedPosition);
                        
                        break;
                    }
                }
                
                if (!hasOverlap)
                    break;
            }
            
            return resolvedPosition;
        }
        
        /// <summary>
        /// 충돌 결과 정보
        /// </summary>
        private struct CollisionResult
        {
            public Vector2 HitPoint;
            public Vector2 ReflectedDirection;
        }
    }
}
