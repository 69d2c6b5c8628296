/*
 * Gives the party one fake game over that brings dead players back. The server calls
 * TriggerLastChance, which acts only while ConditionState is above zero and the triggered flag is
 * unset. RpcFakeGameOver then runs FakeGameOver on clients, which sets the flag, plays the slowed
 * angel sequence, respawns dead players and decrements ConditionState from 1 to 0.
 */
namespace Stigma.Implementation
{
    using System.Linq;
    using Cysharp.Threading.Tasks;
    using Mirror;
    using Unity.Mathematics.FixedPoint;
    using UnityEngine;
    
    public class LastChance : Stigma<int>
    {
        private bool _hasTriggered;
        
        protected override string UpgradeId => "Stigma_LastChance";
        protected override int InitialState => 1;
        
        protected override bool ConditionObjective(int state)
        {
            return state <= 0;
        }
        
        public void TriggerLastChance()
        {
            if(isServer == false)
                return;
            if (ConditionState <= 0)
            {
                return;
            }

            if (_hasTriggered)
            {
                return;
            }
            
            RpcFakeGameOver();
        }

        [ClientRpc]
        private void RpcFakeGameOver()
        {
            FakeGameOver().Forget();
        }

        async UniTask FakeGameOver()
        {
            _hasTriggered = true;
            Time.timeScale = 0.2f;

            // The wait ignores time scale, so with timeScale at 0.2 it lasts 3 real seconds rather
            // than 15 seconds of game time.
            await UniTask.WaitForSeconds(3f, true);
            MonoSingleton<AngelEffectUI>.Instance.CallAngelUI();
            
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.AngelAhhh,
                AudioType = AudioType.SFX,
                Volume = 1.0f,
                MinDistance = 100.0f,
                MaxDistance = 1000.0f,
                Position = Vector3.zero
            });
            
            await UniTask.WaitForSeconds(1f, true);

            Time.timeScale = 1f;
            
            // Only players whose IsDead is set when the second wait ends are respawned.
            PlayerManager.Players.Select(x => x.Player)
                                 .Where(p => p.IsDead)
                                 .ToList()
                                 .ForEach(x =>
                                          {
                                              NetworkSingleton<GameOverHandler>.Instance.RespawnPlayer(x);
                                          });
            
            ConditionState--;
        }
    }
}
