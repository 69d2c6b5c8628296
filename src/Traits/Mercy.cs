/*
 * Whenever the player eats the item with id Item_Tomb, plays the trait activation and calls
 * LivingEntityManager.ReviveAll(true).
 */
namespace Traits
{
    public class Mercy : Trait
    {
        protected override void OnRpcApply()
        {
            Player.ItemHolder.OnEatEvent += OnEat;
        }

        private void OnEat(object sender, ItemEventArgs e)
        {
            if(e.Item.Data.Id != "Item_Tomb") return;
            
            this.TriggerActivateTrait();    
            LivingEntityManager.ReviveAll(true);
        }

        protected override void OnRpcRemove()
        {
            Player.ItemHolder.OnEatEvent -= OnEat;
        }
    }
}
