/*
 * Contract for cinematic canvases that show, hide and report their CinematicUIType flags.
 */
using System;
using UnityEngine;

public interface ICinematicUI
{
    [Flags]
    public enum CinematicUIType
    {
        Boss = 1 << 0,
        CutScene = 1 << 1,
        DeadProduction = 1 << 2,
        Ending = 1 << 3,

        /// <summary>
        /// All is the union of the four bits, fifteen, rather than every bit.
        /// </summary>
        All = Boss | CutScene | DeadProduction | Ending
    }

    void ShowCinematicCanvas();
    void HideCinematicCanvas();
    CinematicUIType GetCinematicUIType();
}
