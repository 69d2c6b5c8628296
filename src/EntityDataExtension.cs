/*
 * Spawns an entity from its data record: it takes an instance of the record's prefab from
 * NetworkPoolManager at the given pose and owner, then applies the record to the new GameObject.
 * The shorter overloads default to identity rotation and then to the origin.
 */
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public static class EntityDataExtension
{
    public static Entity Spawn(this Data.Entity entity, Vector2 position, Quaternion rotation, NetworkConnectionToClient connection = null)
    {
        var instance = NetworkPoolManager.Get<Entity>(entity.Prefab.Value, connection, position, rotation);
        DataManager.ApplyData(instance.gameObject, entity);
        
        return instance;
    }
    
    public static Entity Spawn(this Data.Entity entity, Vector2 position) => Spawn(entity, position, Quaternion.identity);

    public static Entity Spawn(this Data.Entity entity) => Spawn(entity, Vector2.zero, Quaternion.identity);
}
