/*
 * Store NPC data asset that adds an interaction duration, three seconds by default.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "SO/NPC/Store", fileName = "StoreNPCSO")]
public class StoreNPCSO : NPCSO
{
  public float interactionDuration = 3f;
}
