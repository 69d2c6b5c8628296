/// <summary>
/// A ProjectileWeapon subtype that declares no members of its own.
/// </summary>
public class Coil : ProjectileWeapon {
}
