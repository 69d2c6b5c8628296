/// <summary>
/// Environment NPC that shows itself when the day cycle turns to Day and hides itself on any other
/// status.
/// </summary>
public class StoreNpcEnvironment : NPCEnvironment
{
  private void Start()
  {
    DayCycleManager.Instance.OnStatusChanged += OnStatusChanged;
  }

  private void OnStatusChanged(DayCycleType cycleType)
  {
    if (cycleType.Equals(DayCycleType.Day))
    {
      ShowNpc();
    }
    else
    {
      HideNpc();
    }
  }
}
