using System;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A non-player character's identity and its role signals: its movement raises
/// onMovementStopped (with the movement's type) when it stops, and its role raises onCompleteRole
/// when done.
/// </summary>
public class Npc : MonoBehaviour
{
    [SerializeField] private string id;

    public UnityEvent<Type> onMovementStopped = new();
    public UnityEvent onCompleteRole = new();

    public string Id => id;
}
