/*
 * Designer-editable NPC data asset holding a display name, a multiline description, and walk and
 * run speeds.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "SO/NPC/Default", fileName = "NPC")]
public class NPCSO : ScriptableObject
{
  public string? name;

  [Multiline]
  public string? description;

  public float speed;
  public float runSpeed;
}
