/*
 * Declares a settable minimum and maximum barrel count that barrel-based wizard skills expose.
 */
using UnityEngine;
namespace FenveRel.EagleShooter.Monster
{
  public interface IWizard_Barrel_Condition
  {
    public int MinBallelCount { get; set; }

    public int MaxBallelCount { get; set; }
  }
}
