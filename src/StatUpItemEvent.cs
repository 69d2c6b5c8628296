/*
 * A stat-up pickup whose contents are chosen on the server. A random StatUpItem of the configured
 * rank is picked and its description trait is added to the item. The host then sends the chosen id
 * to clients so they can tint the sprite. Eating the item spawns effects and grants an additive
 * stat bonus to a player eater.
 */
using Data;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using ZLinq;

public class StatUpItemEvent : ItemEventBehaviour
{
    [SerializeField]
    private ABCRank _level;
    [SerializeField]
    private SpriteRenderer _spriteRenderer;

    private StatUpItem _data;

    public override void OnStartServer()
    {
        base.OnStartServer();

        _data = Database.GetAll<StatUpItem>().Where(x => x.Level == _level).RandomPick();
        var trait = Database.Search<Data.Traits.Trait>(_data.DescTrait);
        Item.AddTrait(Traits.TraitManager.CreateTrait(trait));
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        
        // On a pure client _data is still unset at this point, so only the host sends the id, and
        // each client resolves the same entry from it.
        if (isServer)
        {
            RpcUpdateData(_data.Id);
        }
    }

    [ClientRpc]
    private void RpcUpdateData(string id)
    {
        _data = Database.Search<StatUpItem>(id);
        _spriteRenderer.color = _data.ItemColor;
    }

    protected override void OnEat(object sender, ItemEventArgs e)
    {
        base.OnEat(sender, e);

        if (_data.EatEffect.Value != null)
        {
            var effect = _data.EatEffect.Value;
            NetworkSingleton<EffectManager>.Instance.CreateEffect(effect, this.Item.ItemSprite.transform.position,
                Quaternion.identity);
        }

        // The eat effect plays for any holder, but the stat effect, the modifier and the floating
        // text apply only when the holder's entity is a Player.
        if(!(e.ItemHolder.CurrentEntity is Player player))
            return;

        if (_data.StatEffect.Value != null)
        {
            var effect = _data.StatEffect.Value;
            NetworkSingleton<EffectManager>.Instance.CreateEffect(effect, player.Center.position,
                Quaternion.identity, _data.StatEffectColor);
        }

        player.Stat[_data.StatType].AddStatModifier(new StatModifierAdditive(this, _data.IncreaseAmount));
        NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(player.transform.position,
            new StatIncreaseString { StatType = _data.StatType }, 2, NPCTextType.Normal);
    }
}
