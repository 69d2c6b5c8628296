/// <summary>
/// On server apply, gives each current player one more trait slot and a +1 modifier on their max
/// slot count stat.
/// </summary>
public abstract class AddTraitSlotBadge : Badge
{
    protected override void OnCmdApply()
    {
        base.OnCmdApply();

        foreach(var player in PlayerManager.Players.ToArray())
        {
            player.Player.TraitHolder.RpcAddTraitSlot(1);
            player.Player.PlayerStat.MaxSlotCount.AddStatModifier(new StatModifierAdditive(this, 1, StatOrderType.First));
        }
    }
}
