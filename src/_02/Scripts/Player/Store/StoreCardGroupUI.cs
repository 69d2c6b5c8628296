using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace _02.Scripts.Player.Store
{
    /// <summary>
    /// Networked component with no members, collected by StoreCardContainer from its children.
    /// </summary>
    public class StoreCardGroupUI : NetworkBehaviour
    {

    }
}
