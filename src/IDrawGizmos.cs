/*
 * Lets a type expose an OnDrawGizmos method that other code can call.
 */
using UnityEngine;

public interface IDrawGizmos
{
    void OnDrawGizmos();
}
