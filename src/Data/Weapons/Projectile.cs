using CyvaVan.Data;
using UnityEngine;

namespace Data.Weapons
{
    /// <summary>
    /// A projectile weapon's row: its ammo, bullets and where they leave the weapon.
    /// </summary>
    public class Projectile : ISheetData
    {
        [PrimaryKey] public string Id;
        public AmmoType AmmoType;
        public BulletType BulletType;
        public float BulletSpeed;
        public float BulletLifeTime;
        public float BulletMaxDistance;
        public int ShotCount = 1;
        public Vector3 ShotPos;
        public Vector3 ShellPos;
        public GameObject BulletShellPrefab;
    }
}
