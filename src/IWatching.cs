using UnityEngine;

public interface IWatching
{
    /// <summary>
    /// LockCounter counts nested locks, so the direction stays locked until each lock is released.
    /// </summary>
    bool IsWatchingLeft { get; set; }     // 바라보는 방향(현재 좌우)
    bool IsLockedDirection { get; set; }  // 방향 고정(락) 여부
    int LockCounter { get; set; }         // 락 중첩 카운트

}
