/*
 * Eating a tombstone revives its player. The dead player's experience drops as orbs for the eater
 * and is then zeroed, the eater may be healed, a revival is scored and the tombstone respawns.
 * While a Player holds it, its black hole is disabled, the eater's eat sprite is changed on
 * clients and dancing plays a song; unholding restores the black hole and removes the dance
 * listener.
 */
using Mirror;
using UnityEngine;
using R3;
using Traits;

public class TombstoneItemEvent : OnEatItemEvent
{
    private Tombstone _tombstone;
    private SoundObject _soundObject;
    [SerializeField]
    private BlackHole _blackHole;
    protected override void Awake()
    {
        _tombstone = GetComponent<Tombstone>();
        base.Awake();
    }

    protected override void OnEatEvent(ItemEventArgs itemEventArgs)
    {
        var player = itemEventArgs.ItemHolder.CurrentEntity as Player;
        ExpManager.Instance.SpawnExp(transform.position, new ExpDropData()
        {
            MinRank = Data.ABCRank.C,
            MaxRank = Data.ABCRank.A,
            Exp = _tombstone.Player.PlayerLevel.Exp
        }, player);
        // The heal and its client effect happen only when the eater's revive-heal stat is
        // positive.
        if (player.PlayerStat.HealAmountOnReviveAllie.Value > 0)
        {
            player.TakeHeal(new HealEvent(player, player.PlayerStat.HealAmountOnReviveAllie.Value));
            RpcCreateHealEffect(player);
        }
        
        // Zeroed after spawning, so the experience moves to the orbs instead of staying with the
        // revived player.
        _tombstone.Player.PlayerLevel.Exp = 0;
        GameStatistic.AddScore(player, StatisticType.Revival, 1);
        _tombstone.ReSpawn();
    }
    
    [ClientRpc]
    private void RpcCreateHealEffect(Player player)
    {
        EffectManager.Instance.CreateEffect(PreloadedAssets.HealEffect, player.PlayerFootTransform.position, Quaternion.identity, followTarget: player.PlayerFootTransform.gameObject);
        
    }


    protected override void OnHold(object sender, ItemEventArgs e)
    {
        base.OnHold(sender, e);
        var player = e.ItemHolder.CurrentEntity as Player;
        if (player == null) return;

        _blackHole.enabled = false;

        // Paired with the unsubscribe in OnUnHold; both skip non-Player holders.
        player.PlayerController.PlayerDance.OnDanceEvent += OnDance;

        RpcChangeEatSprite(player);
    }
    
    [ClientRpc]
    private void RpcChangeEatSprite(Player player)
    {
        if (Item.ItemSprite.sprite == null)
            return;
        player.PlayerController.PlayerEat.ChangeEatSprite(Item.ItemSprite.sprite);
    }

    protected override void OnUnHold(object sender, ItemEventArgs e)
    {
        base.OnUnHold(sender, e);
        var player = e.ItemHolder.CurrentEntity as Player;
        if (player == null) return;
        _blackHole.enabled = true;
        player.PlayerController.PlayerDance.OnDanceEvent -= OnDance;
    }

    private void OnDance(bool isDance)
    {
        if(isDance == false)
            return;
        // A song that is still playing blocks another one, so repeated dancing does not overlap
        // playback.
        if(_soundObject != null && _soundObject.IsPlaying)
            return;
        
        _soundObject = SoundManager.Instance.PlaySound(new SoundData()   
        {
            SoundEnum =  SoundEnum.EasterEggSong,
            Position = transform.position,
            Volume = 1.0f,
            IsRandomPitch = false,
            FollowTarget = transform,
            Loop = false
        });
    }

    /// <summary>
    /// Left empty, so the base holder-change handling does not run.
    /// </summary>
    protected override void OnHolderChanged(object sender, ItemEventArgs e)
    {
        
    }

}
