/*
 * Pairs a StatType with a float starting value; the one-argument constructor starts that value at
 * zero.
 */
using System;

[Serializable]
public class BaseStat {

    public StatType statType;
    public float baseValue;

    public BaseStat(StatType statType, float baseValue) {
        this.statType = statType;
        this.baseValue = baseValue;
    }

    public BaseStat(StatType statType) {
        this.statType = statType;
        this.baseValue = 0;
    }

}
