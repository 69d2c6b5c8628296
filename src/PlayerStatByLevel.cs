/*
 * Applies the per-level stat gains on the server whenever the player levels up. Awake hooks the
 * player's initialization event, and the first non-revive initialization then hooks the level-up
 * event. Each level-up looks up that level's gains and scales health and attack gains by the
 * room-size multipliers. It adds the gains to base values, heals a share of the new max health and
 * asks clients to play a heal effect. Stat popups share the _isTextCreated flag, so they appear
 * one after another.
 */
using Cysharp.Threading.Tasks;
using Data.PlayerStats;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public class PlayerStatByLevel : NetworkBehaviour
{
    private Player _player;
    private bool _isTextCreated;
    
    private void Awake()
    {
        _player = GetComponent<Player>();
        _player.OnPlayerInitialized += OnPlayerInitialized;
    }

    private void OnPlayerInitialized(Player player, bool isRevive)
    {
        // Revives raise this event again, and re-subscribing would add a second OnLevelUp handler
        // that applies every gain twice.
        if(isRevive) return;
        
        _player.PlayerLevel.OnLevelUp += OnLevelUp;
    }

    private void OnLevelUp(int level)
    {
        // Clients may also see the level-up event, but only the server changes stats and heals;
        // the client visuals come through the RPC below.
        if(!NetworkServer.active) return;
        
        var statPerLevel = Database.Search<PlayerStatPerLevel>(level.ToString()).StatIncreasers;
        // In the "GameMerge" scene, the multiplier row is keyed by the room's player count, so
        // three players read row "3"; every other scene reads row "1".
        var countStat = Database.Search<PlayerCountStat>(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "GameMerge" 
                                                             ? PlayerManager.RoomPlayerCount.ToString() : "1");
        foreach(var stat in statPerLevel)
        {
            var value = stat.Value;
            // Only MaxHealth and AttackDamage are scaled, so a MaxHealth gain of 10 with a
            // HealthMultiplier of 1.5 adds 15, while other stats add their raw value.
            if (stat.Key == StatType.MaxHealth)
            {
                value *= countStat.HealthMultiplier;
            }
            else if (stat.Key == StatType.AttackDamage)
            {
                value *= countStat.AttackDamageMultiplier;
            }
                
            _player.Stat.Stats[stat.Key].BaseValue += value;
            CreateTextTask(stat.Key).Forget();
        }
        
        // This runs after the base values rise, so it uses the new max health; with 200 max health
        // and a ratio of 0.3 it heals 60.
        _player.TakeHeal(new HealEvent(_player, _player.Stat.MaxHealth.Value * _player.PlayerStat.HealRatioOnLevelUp.Value,
            HealEventTypes.LevelUp, true));
        
        RpcCreateHealEffect(_player);
    }

    [ClientRpc]
    private void RpcCreateHealEffect(Player player)
    {
        NetworkSingleton<EffectManager>.Instance.CreateEffect(
            PreloadedAssets.HealEffect, player.PlayerFootTransform.position, Quaternion.identity, new Color(), -1,
            player.PlayerFootTransform.gameObject);
    }
    
    private async UniTask CreateTextTask(StatType statType)
    {
        // A popup waits while another one holds the flag, then holds it itself for 200 ms, which
        // staggers the texts from a multi-stat level-up.
        await UniTask.WaitUntil(() => _isTextCreated == false);
        var text = new StatIncreaseString() { StatType = statType };
        if (NetworkSingleton<NPCTextManager>.IsExist && _player != null)
        {
            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(_player.Center.position,
                text, 1f, NPCTextType.Normal);
        }
        _isTextCreated = true;
        await UniTask.Delay(200);
        _isTextCreated = false;
    }
}
