/*
 * Member-less singleton component whose lifetime the attribute sets to application-wide.
 */
using _02.Scripts.GameMenu;
using UnityEngine;

namespace _02.Scripts.Temp
{
    [SingletonLifeTime(LifeTime.Application)]
    public class ControlDocumentManager : MonoSingleton<ControlDocumentManager>
    {
    }
}
