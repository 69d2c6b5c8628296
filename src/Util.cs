/*
 * Extension helpers that enable or disable a set of 2D colliders and run an action on each item of
 * a sequence, plus a check that logs each null argument.
 */
using DG.Tweening;

using System;

using System.Collections;

using System.Collections.Generic;

using UnityEngine;





public static class Util

{

    public static void SetEnabled(this IEnumerable<Collider2D> colliders, bool enable)

    {

        foreach (var col in colliders)

        {

            col.enabled = enable;

        }

    }



    public static void NullCheck(params object[] objs)

    {

        for (int i = 0; i < objs.Length; i++)

        {

            // Logs an error naming the argument's index instead of throwing.
            if (objs[i] == null) Debug.LogError($"Null Check Failed: index - {i}");

        }

    }



    public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)

    {

        foreach (T item in enumerable)

        {

            action(item);

        }

    }

}
