/*
 * Item event behaviour subclass that adds nothing, so it behaves exactly as ItemEventBehaviour
 * does.
 */
using _02.Scripts.Entity.Item;
using LitMotion;
using LitMotion.Extensions;
using MapGenerator;
using UnityEngine;
using ZLinq;
using _02.Scripts.Runtime;
using DamageNumbersPro;
using Cysharp.Threading.Tasks;
using Mirror;
using Data;


namespace _02.Scripts.Entity.Item.Implement
{
    public class PowderFlaskItemEvent : ItemEventBehaviour
    {
    }
}
