/*
 * Marks the object sold, then lets the subclass react in OnSold.
 */
using Mirror;

public abstract class ItemSellObject : NetworkBehaviour
{
    public bool IsSold = false;

    protected abstract void OnSold();

    public void ItemSell()
    {
        IsSold = true;
        OnSold();
    }
}
