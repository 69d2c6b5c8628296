/*
 * Plays the weapon's sound as a loop that follows the player's hand for as long as an attack
 * lasts. OnAttackStart starts the loop through PlaySound and keeps the handle in _loopSound.
 * OnAttackEnd later stops that same handle.
 */
using Common;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Items
{
  public class Instrument : NetworkWeapon
  {
    private SoundObject _startSound = null;
    private SoundObject _loopSound = null;

    private float _randomPitch = 1;

    public override void OnLocalAttackButtonDown()
    {
    }

    public override void OnAttackStart()
    {
      // The soundEnum argument is not read by the override below. The clip always comes from
      // Data.SoundEffect.
      PlaySound(Data.SoundEffect, 1);
    }

    protected override void PlaySound(SoundEnum soundEnum, float volume)
    {
      // Looping with FollowTarget set keeps the sound attached to the moving hand until StopSound
      // is called. The handle must be kept here because EndLoop has no other way to reach it.
      _loopSound = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
      {
        SoundEnum = Data.SoundEffect,
        Position = PlayerAttack.handTransform.transform.position,
        Volume = volume,
        MinDistance = 0.2f,
        MaxDistance = 6,
        Loop = true,
        IsFollowTarget = true,
        FollowTarget = PlayerAttack.handTransform.transform
      });
    }

    private async UniTask LoopStart()
    {
      await UniTask.WaitUntil(() => _startSound != null && _startSound.IsPlaying);
      await UniTask.WaitUntil(() => !_startSound.IsPlaying);
      _loopSound = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
      {
        SoundEnum = SoundEnum.battle_horn,
        Position = PlayerAttack.transform.position,
        Volume = 1,
        MinDistance = 3,
        Loop = false,
        Pitch = _randomPitch,
      });
    }

    public override void OnAttackEnd()
    {
      EndLoop().Forget();
    }

    private async UniTask EndLoop()
    {
      // The attack can end before _loopSound has been assigned. Waiting here keeps StopSound from
      // running on null.
      await UniTask.WaitUntil(() => _loopSound != null);
      _loopSound.StopSound();
    }
  }
}
