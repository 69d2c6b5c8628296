using System;

namespace Prototype.Boss.StumbleBoss.Skill
{
    /// <summary>
    /// The stumble skill's tuning for one boss phase: delays in seconds, the chance of a fake turn
    /// and how each cast speeds the next one up.
    /// </summary>
    [Serializable]
    public struct StumbleParameter
    {
        public float initialFakeChance;
        public float increaseFakeChancePerSkill;
        public float lookDelay;
        public float minLookDelay;
        public float readyDelay;
        public float standDelay;
        public float minStandDelay;
        public float standDelayOnHit;
        public float descreasedLookSpeedPerSkill;
        public float decreasedStandSpeedPerSkill;
        public int spawnSpikeStumbleCount;
    }
}
