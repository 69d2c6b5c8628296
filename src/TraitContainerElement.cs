/// <summary>
/// Concrete trait card that uses the inherited behaviour without changes.
/// </summary>
public class TraitContainerElement : BaseTraitContainerElement
{
}
