/*
 * Asset, created from the SO/Sound menu, holding a list of SoundContainer entries.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "SO/Sound")]
public class SoundListSO : ScriptableObject
{
    public List<SoundContainer> Sounds = new();
}
