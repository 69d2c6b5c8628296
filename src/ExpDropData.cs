/*
 * Serializable value pairing an experience amount with a minimum and maximum ABCRank; Deconstruct
 * allows tuple-style unpacking.
 */
using System;
using Data;

[Serializable]
public struct ExpDropData
{
    public ABCRank MinRank;
    public ABCRank MaxRank;
    public int Exp;

    public ExpDropData(ABCRank minRank, ABCRank maxRank, int exp)
    {
        MinRank = minRank;
        MaxRank = maxRank;
        Exp = exp;
    }

    public void Deconstruct(out ABCRank minRank, out ABCRank maxRank, out int exp)
    {
        minRank = MinRank;
        maxRank = MaxRank;
        exp = Exp;
    }
}
