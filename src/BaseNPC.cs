/*
 * Abstract NPC base holding an optional NPCSO data asset and an interaction hook.
 */
#nullable enable
using UnityEngine;

public abstract class BaseNPC : MonoBehaviour
{
  [SerializeReference]
  protected NPCSO? _so;

  protected abstract void Interaction();
}
