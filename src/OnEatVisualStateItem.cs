/*
 * On eat, adds the serialized visual state to the holder's current entity when it is a Player; an
 * event with no holder or another entity type changes nothing.
 */
using UnityEngine;


public class OnEatVisualStateItem : ItemEventBehaviour
{
    [SerializeField]
    private VisualState _visualState;
    protected override void OnEat(object sender, ItemEventArgs e)
    {
        base.OnEat(sender, e);
        if (e.ItemHolder == null)
            return;
        
        if(e.ItemHolder.CurrentEntity is Player player)
            player.PlayerObjectController.VisualController.AddVisualState(_visualState, player);
        
        
        
        
    }
    
    
}
