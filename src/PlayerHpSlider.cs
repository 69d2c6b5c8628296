/// <summary>The health bar a player carries, bound to its own player.</summary>
public class PlayerHpSlider : HpSlider
{
    private void Start()
    {
        var player = GetComponentInParent<Player>();
        if (player) Initialize(player, false);
    }
}
