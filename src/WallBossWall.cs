/*
 * A pooled, networked wall piece whose Explode RPC runs on clients. It plays every particle
 * system, hides the wall objects, plays the explosion sound and, after two seconds, returns itself
 * to the network pool. OnSpawned re-enables the wall objects so a reused instance starts whole,
 * and SetDirection picks the left- or right-facing sprite.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class WallBossWall : NetworkBehaviour, IPoolable
{
    [SerializeField] private List<ParticleSystem> _particleSystems;
    [SerializeField] private List<GameObject> _wallPrefabs;
    [SerializeField] private SpriteRenderer _spriteRenderer;
    [SerializeField] private Sprite _rightWallSprite;
    [SerializeField] private Sprite _leftWallSprite;
    
    [SerializeField] private SoundEnum _wallExplosionSound;

    [ClientRpc]
    public void Explode()
    {
        foreach (var particle in _particleSystems)
        {
            particle.Play();
        }

        foreach (var wallPrefab in _wallPrefabs)
        {
            wallPrefab.SetActive(false);
        }
        
        // This call is not awaited, so the sound plays immediately while the release waits.
        DestroyAsync();
        PlayExplosionSound();
    }

    private void PlayExplosionSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = _wallExplosionSound,
            Position = transform.position,
            Volume = 1f,
            MinDistance = 0.5f,
            MaxDistance = 30f
        });
    }

    private async void DestroyAsync()
    {
        // The delay is tied to the object's lifetime through destroyCancellationToken, so a wall
        // destroyed during the wait is not released to the pool.
        await UniTask.WaitForSeconds(2f, cancellationToken: destroyCancellationToken);
        
        NetworkPoolManager.Release(this);
    }


    public void SetDirection(bool isRight)
    {
        if (isRight)
        {
            _spriteRenderer.sprite = _rightWallSprite;
        }
        else
        {
            _spriteRenderer.sprite = _leftWallSprite;
        }
    }

    public void OnDespawned()
    {
    }

    public void OnSpawned()
    {
        // Undoes the hiding done by Explode, so a pooled instance reappears intact.
        foreach (GameObject wallPrefab in _wallPrefabs)
        {
            wallPrefab.SetActive(true);
        }
    }
}
