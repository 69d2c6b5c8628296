using Data;
using R3;
using R3.Triggers;
using UnityEngine;

namespace InGameEvent.Player
{
}
