/*
 * Adds a custom step at the end of Unity's PreLateUpdate phase that invokes OnLateNetworkUpdate
 * once per frame. Init runs before the first scene loads. It edits a copy of the current player
 * loop with AddToPlayerLoop and then installs it.
 */
using System;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace _02.Scripts
{
    public static class CustomGameLoop
    {
        /// <summary>
        /// Subscribers run every frame after the other PreLateUpdate systems.
        /// </summary>
        public static Action OnLateNetworkUpdate;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            var system = PlayerLoop.GetCurrentPlayerLoop();

            AddToPlayerLoop(LateNetworkUpdateHandler, typeof(CustomGameLoop), ref system, typeof(PreLateUpdate),
                AddMode.End);

            // Unity에 루프를 설정합니다.
            PlayerLoop.SetPlayerLoop(system);
        }

        private static void LateNetworkUpdateHandler()
        {
            OnLateNetworkUpdate?.Invoke();
        }

        private static bool AddToPlayerLoop(PlayerLoopSystem.UpdateFunction function, Type ownerType,
            ref PlayerLoopSystem playerLoop,
            Type playerLoopSystemType, AddMode addMode)
        {
            if (playerLoop.type == playerLoopSystemType)
            {
                // If the handler is already present, it reports success without adding it again,
                // so repeated initialization does not register it twice.
                if (Array.FindIndex(playerLoop.subSystemList, s => s.updateDelegate == function) != -1)
                {
                    return true;
                }

                // 현재 플레이어 루프의 하위 시스템 배열을 확장합니다.
                int oldArrayLength = playerLoop.subSystemList?.Length ?? 0;
                // A null list counts as length 0, so Array.Resize creates a one-element array.
                Array.Resize(ref playerLoop.subSystemList, oldArrayLength + 1);

                var newSubSystem = new PlayerLoopSystem
                {
                    type = ownerType,
                    updateDelegate = function,
                };

                switch (addMode)
                {
                    case AddMode.Beginning:
                        // Shifts the existing entries right by one. With 3 old entries, indices 0
                        // to 2 move to 1 to 3, and the new entry goes at 0.
                        Array.Copy(playerLoop.subSystemList, 0, playerLoop.subSystemList, 1,
                            playerLoop.subSystemList.Length - 1);
                        playerLoop.subSystemList[0] = newSubSystem;
                        break;

                    case AddMode.End:
                        playerLoop.subSystemList[oldArrayLength] = newSubSystem;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(addMode), addMode, null);
                }

                return true;
            }

            if (playerLoop.subSystemList == null)
            {
                return false;
            }

            for (int i = 0; i < playerLoop.subSystemList.Length; ++i)
            {
                // Searches depth-first and stops at the first match. The element is passed by ref
                // because PlayerLoopSystem is a struct, so changes made to a copy would be lost.
                if (AddToPlayerLoop(function, ownerType, ref playerLoop.subSystemList[i], playerLoopSystemType, addMode))
                {
                    return true;
                }
            }

            return false;
        }

        private enum AddMode
        {
            Beginning,
            End,
        }
    }
}
