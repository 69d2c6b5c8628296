/// <summary>
/// A holder that only shows an item off (a weapon stand's hand): what it holds is not taken, so a
/// player may still pick the item up out of it.
/// </summary>
public class PickupAbleItemHolder : ItemHolder
{
}
