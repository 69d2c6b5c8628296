/// <summary>
/// An IUIComponent with an owner check against a Player, plus stupor enable and disable calls.
/// </summary>
public interface IStuporUI : IUIComponent
{
    //Test용
    bool CheckOwner(Player player); 


    void StuporEnable();
    void StuporDisable();
}
