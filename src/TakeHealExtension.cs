/*
 * Fills in a heal event's target and prior health, adjusts the amount for players, and passes the
 * event to LivingEntityManager, using NotCmdTakeHeal when a Mirror server is active.
 */
using Mirror;

public static class TakeHealExtension
{
    public static void TakeHeal(this IHealTaker healTaker, HealEvent healEvent)
    {
        healEvent.BeforeHealth = healTaker is LivingEntity livingEntity ? livingEntity.Health : 0.0f;
        if (healTaker is Entity entity)
            healEvent.Target = entity;
        if (healTaker is Player player)
        {
            // A player at full health gets nothing, and the event is not sent. Otherwise the
            // amount is capped at the missing health before HealMultiplier applies, so a heal of
            // 30 at 90/100 health becomes 10.
            if (player.Health >= player.Stat.MaxHealth.Value)
                return;
            if (player.Health + healEvent.HealAmount > player.Stat.MaxHealth.Value)
                healEvent.HealAmount = player.Stat.MaxHealth.Value - player.Health;
            healEvent.HealAmount *= player.PlayerStat.HealMultiplier.Value;
        }

        if (NetworkServer.active)
            LivingEntityManager.Instance.NotCmdTakeHeal(healEvent);
        else
            LivingEntityManager.Instance.TakeHeal(healEvent);
    }
}
