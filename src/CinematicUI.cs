/*
 * Base overlay that only tracks IsShowing; subclasses override show and hide, call base to keep
 * the flag current, and report their type, which is All here.
 */
using UnityEngine;

public class CinematicUI : MonoBehaviour, ICinematicUI
{
    public bool IsShowing { get; private set; } = false;

    public virtual void ShowCinematicCanvas()
    {
        IsShowing = true;
    }

    public virtual void HideCinematicCanvas()
    {
        IsShowing = false;
    }

    public virtual ICinematicUI.CinematicUIType GetCinematicUIType()
    {
        return ICinematicUI.CinematicUIType.All;
    }
}
