namespace Traits
{
    /// <summary>
    /// Activates on each hit by a thrown item.
    /// </summary>
    public class BounceBack : Trait
    {
        protected override void OnRpcApply()
        {
            Player.ItemHolder.OnThrowItemHitted += OnThrowItemHitted;
        }

        private void OnThrowItemHitted(object sender, ThrowItemHitEntityEventArgs e)
        {
            TriggerActivateTrait(false);
        }

        protected override void OnRpcRemove()
        {
            Player.ItemHolder.OnThrowItemHitted -= OnThrowItemHitted;
        }
    }
}
