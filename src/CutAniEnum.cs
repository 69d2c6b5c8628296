/// <summary>
/// Four cut animation kinds numbered zero to three. Merchant is the default value.
/// </summary>
public enum CutAniEnum
{
    Merchant,
    MVP,
    VendingMachine,
    DevilBadge
}
