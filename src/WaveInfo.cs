/*
 * Plain data for one wave. RegularEnemiesCount subtracts the manager-type count from the total,
 * and IsBossWave covers both Boss and EliteBoss.
 */
using System.Collections.Generic;
using Data.Waves;
using Tutorials;

public struct WaveInfo
{
    public string Name;
    public WaveType Type;
    public int TotalCount;
    public int TotalManagerTypeCount;
    public Data.Waves.Wave Data;
    public List<RewordItem> AdditionalRewordItems;

    public int RegularEnemiesCount => TotalCount - TotalManagerTypeCount;

    public bool IsBossWave => Type is WaveType.Boss or WaveType.EliteBoss;
}
