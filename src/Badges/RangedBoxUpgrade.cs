#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Badges
{
}
