/// <summary>
/// Environment NPC that caches the day-cycle manager and shows itself on Start.
/// </summary>
public class ReAssignmentNPCEnvironment : NPCEnvironment
{
  private DayCycleManager _dayCycleManager;

  private void Start()
  {
    _dayCycleManager = DayCycleManager.Instance;
    ShowNpc();
  }
}
