/*
 * Overrides Refresh with nothing, so cards are left unchanged on load and at night.
 */
namespace _02.Scripts.Player.Store
{
    public class StoreAllCardContainer : StoreCardContainer
    {
        protected override void Refresh()
        {
        }
    }
}
