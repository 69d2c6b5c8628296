/*
 * Records finished tutorial actions as bits of an int in the current save data, one bit per action
 * value, and saves whenever a new bit is set.
 */
using System.Collections.Generic;

public static class TutorialActionTracker
{
    public const int ActionCount = 10;
    /// <summary>
    /// With 10 actions this is 1023, the lowest ten bits; IsAllCompleted ignores any higher bits.
    /// </summary>
    private const int AllCompletedMask = (1 << ActionCount) - 1;

    public static bool IsCompleted(TutorialAction action)
    {
        return (GameSaveData.Current.CompletedTutorialActions & (1 << (int)action)) != 0;
    }

    public static bool IsAllCompleted => (GameSaveData.Current.CompletedTutorialActions & AllCompletedMask) == AllCompletedMask;

    public static void MarkCompleted(TutorialAction action)
    {
        int bit = 1 << (int)action;
        // A bit that is already set returns early, so repeated calls do not save again.
        if ((GameSaveData.Current.CompletedTutorialActions & bit) != 0)
        {
            return;
        }

        GameSaveData.Current.CompletedTutorialActions |= bit;
        GameSaveData.Save();
    }

    public static List<TutorialAction> GetIncompleteActions()
    {
        var list = new List<TutorialAction>();
        for (int i = 0; i < ActionCount; i++)
        {
            if ((GameSaveData.Current.CompletedTutorialActions & (1 << i)) == 0)
            {
                list.Add((TutorialAction)i);
            }
        }
        return list;
    }
}
