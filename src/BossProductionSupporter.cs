/*
 * Network behaviour that stores the boss reference, which subclasses extend through SetBossBase.
 */
using Mirror;

public class BossProductionSupporter : NetworkBehaviour
{
    protected BossBase BossBase;

    public virtual void SetBossBase(BossBase bossBase)
    {
        BossBase = bossBase;
    }
}
