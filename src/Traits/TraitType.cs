namespace Traits
{
    /// <summary>
    /// Which group of a holder a trait sits in. The first three index TraitHolder's groups (so
    /// their order is fixed); Dark, Evolution and Passive mark traits of those kinds.
    /// </summary>
    public enum TraitType
    {
        Temporary,
        Permanent,
        Cursed,
        Dark,
        Evolution,
        Passive,
    }
}
