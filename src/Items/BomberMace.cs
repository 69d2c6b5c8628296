/*
 * Mace with no added behaviour; it inherits everything from Mace.
 */
using UnityEngine;

namespace Items
{
    public class BomberMace : Mace
    {

    }
}
