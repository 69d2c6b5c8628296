/*
 * Adds lightsaber sounds to the sword. The local player hears an activation sound on equip, and
 * the first two attack counts each get a sound after the base attack runs.
 */
using Items;
using UnityEngine;

public class Lightsaber : Sword
{
    public override void Equip()
    {
        base.Equip();
        if (Player.isLocalPlayer)
        {
            CmdPlaySound(SoundEnum.LightsaberActive, .4f);
        }
    }

    public override void OnLocalAttackButtonDown()
    {
        base.OnLocalAttackButtonDown();
        switch (PlayerAttack.AttackCount)
        {
            case 1:
                CmdPlaySound(SoundEnum.LightsaberAttack1, .6f);
                break;
            case 2:
                CmdPlaySound(SoundEnum.LightsaberAttack2, .6f);
                break;
            default:
                break;
        }
    }
}
