/*
 * Spawns a random burst of monsters and throws them outward. On attack, the server first checks
 * that it is in the "GameMerge" scene and that the spawner is alive. It then picks each monster at
 * random from the list, takes it from the network pool at the spawner's position and sends clients
 * a landing point inside a flattened disc. Each client tweens the monster there along an arc, and
 * the animation end ends the attack.
 */
using System;
using System.Collections.Generic;
using Attacks;
using BuildOnClient.Utils;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using KBCore.Refs;
using CyvaVan.Data;
using Mirror;
using Movements;
using UnityEngine;
using Utils;
using ZLinq;
using Random = UnityEngine.Random;

public class MixedMonsterSpawner : Attack, IMonsterAttack
{
    [SerializeField] private List<SpawnData> _spawnDatas = new List<SpawnData>();
    [SerializeField] private int _minSpawnCount = 2;
    [SerializeField] private int _maxSpawnCount = 4;
    [SerializeField] private float _spawnRadius = 4f;
    [SerializeField] private float _throwDuration = 0.5f;
    [SerializeField] private float _throwArcHeight = 1.5f;


    private void SpawnMonsterFunc()
    {
        if (!NetworkServer.active)
            return;
        if (CurrentEntity.IsDead)
            return;
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "GameMerge")
            return;

        // The int overload excludes its upper bound, so the +1 makes the max reachable: min 2 and
        // max 4 give 2, 3 or 4.
        int spawnCount = UnityEngine.Random.Range(_minSpawnCount, _maxSpawnCount + 1);
        Vector2 spawnerPos = transform.position;

        for (int i = 0; i < spawnCount; i++)
        {
            var entity = _spawnDatas[Random.Range(0, _spawnDatas.Count)].Entity;
            float angle = Random.Range(0f, 360f);
            // The square root spreads landing points evenly over the disc's area instead of
            // crowding the center: Random.value 0.25 with radius 4 gives distance 2.
            float distance = Mathf.Sqrt(Random.value) * _spawnRadius;
            Vector2 landingPos = GetPosition(distance, angle, spawnerPos);

            var monster = NetworkPoolManager.Get<Entity>(
                entity, spawnerPos, Quaternion.identity);

            RpcThrowMonster(monster.netIdentity, landingPos);
        }
    }

    [ClientRpc]
    private void RpcThrowMonster(NetworkIdentity monsterIdentity, Vector2 landingPos)
    {
        if (monsterIdentity == null)
            return;

        Transform t = monsterIdentity.transform;
        float startY = t.position.y;
        float halfDuration = _throwDuration * 0.5f;

        Sequence seq = DOTween.Sequence();
        // X moves linearly over the whole throw, while Y rises by the arc height in the first half
        // (easing out) and falls to the landing Y in the second half (easing in), which reads as a
        // lob.
        seq.Join(t.DOMoveX(landingPos.x, _throwDuration));
        seq.Join(t.DOMoveY(startY + _throwArcHeight, halfDuration).SetEase(Ease.OutQuad));
        seq.Insert(halfDuration,
            t.DOMoveY(landingPos.y, halfDuration).SetEase(Ease.InQuad));
    }

    [Serializable]
    private struct SpawnData
    {
        public Entity Entity;
        public int Count;
        public float Weight;
    }

    protected UnityEngine.Vector2 GetPosition(float distance, float angleInDegrees, UnityEngine.Vector2 anchor)
    {
        // convert to radians
        float angle = angleInDegrees * Mathf.Deg2Rad;
        // Halving the sine squashes the circle into an ellipse twice as wide as tall: distance 4
        // at 90 degrees gives anchor plus (0, 2).
        return distance * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)/2) + anchor;
    }

    protected override void OnAttack(Vector2 direction)
    {
        SpawnMonsterFunc();
    }

    public void ExecuteAttackAction()
    {
    }

    public void StartAttackAniAction()
    {
    }

    public void EndAttackAniAction()
    {
        OnAttackEnd();
    }

    public void QuitAttackAnimationState()
    {
    }
}
