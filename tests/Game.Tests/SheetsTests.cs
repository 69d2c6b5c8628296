/*
 * Checks the shipped data against the game's code. It collects the row classes the code attaches
 * through IWithData or passes to generic Database calls, found by reflection and a byte scan of
 * each method's IL, and requires a JSON file for each. It then takes the string literals shaped
 * like ids with a known prefix and requires each one to find a row in the table that prefix names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CyvaVan.Data;
using Xunit;

public class SheetsTests
{
    // The table that an id written in the game's code belongs to, by the id's prefix.
    private static readonly Dictionary<string, Type> TableByPrefix = new()
    {
        ["Item"] = typeof(Data.Items.Item), ["Trait"] = typeof(Data.Traits.Trait), ["Badge"] = typeof(Data.Badges.Badge),
        ["Entity"] = typeof(Data.Entity), ["StatusEffect"] = typeof(Data.StatusEffect), ["Stigma"] = typeof(Data.Stigma.Stigma),
        ["Spawner"] = typeof(Data.Spawner), ["Room"] = typeof(Data.Underworld.Room), ["RoomGroup"] = typeof(Data.Underworld.RoomGroup),
        ["Door"] = typeof(Data.Underworld.Door), ["DoorPresets"] = typeof(Data.Underworld.DoorPresets), ["ExpTable"] = typeof(Data.ExpTable),
        ["BossSkill"] = typeof(Data.BossSkill), ["RoomEvent"] = typeof(Data.RoomEvents.RoomEvent),
    };

    [Fact]
    public void EveryRowClassTheGameSearchesIsShippedWithARowForEachIdItsCodeNames()
    {
        Database.Load(Database.DefaultDirectory); // other tests swap tables
        // read gathers row types; strings gathers every string literal found in the IL.
        var (read, strings) = (new HashSet<Type>(), new HashSet<string>());
        // DeclaredOnly, together with both static and instance members, lists each method once, on
        // the type that declares it.
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        // Only closed IWithData<T> types count; a T left as a generic parameter names no table.
        foreach (var type in typeof(Database).Assembly.GetTypes())
        foreach (var face in type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IWithData<>)))
            if (!face.GetGenericArguments()[0].IsGenericParameter) read.Add(face.GetGenericArguments()[0]); // DataManager searches the row of a spawned object's id
        foreach (var type in typeof(Database).Assembly.GetTypes())
        foreach (var method in type.GetMethods(all).Cast<MethodBase>().Concat(type.GetConstructors(all)))
        {
            // Methods without a body give an empty array, so the loop below skips them.
            var il = method.GetMethodBody()?.GetILAsByteArray() ?? Array.Empty<byte>();
            // The scan tries every byte offset instead of decoding instruction lengths; i + 4 <
            // Length keeps the four token bytes after the opcode inside the array.
            for (var i = 0; i + 4 < il.Length; i++) // ldstr and calls of generic method instances, from the IL's bytes
            {
                // The four bytes after the candidate opcode are read as a little-endian token,
                // whose top byte names its metadata table.
                var token = BitConverter.ToInt32(il, i + 1);
                try
                {
                    if (il[i] == 0x72 && token >> 24 == 0x70) strings.Add(method.Module.ResolveString(token));
                    if (il[i] != 0x28 || token >> 24 != 0x2B) continue;
                    // Passing the type's and the method's generic arguments lets tokens inside
                    // generic code resolve.
                    var called = method.Module.ResolveMethod(token, type.IsGenericType ? type.GetGenericArguments() : null,
                        method.IsGenericMethod ? method.GetGenericArguments() : null);
                    var row = called.GetGenericArguments()[0];
                    // Only generic calls declared on Database or DataSearchExtension, with a
                    // concrete row type that is ISheetData or ISearchable, add a table.
                    if ((called.DeclaringType == typeof(Database) || called.DeclaringType == typeof(DataUtility.DataSearchExtension)) &&
                        !row.IsGenericParameter && (typeof(ISheetData).IsAssignableFrom(row) || typeof(ISearchable).IsAssignableFrom(row)))
                        read.Add(row);
                }
                catch (ArgumentException) // bytes inside another instruction
                {
                }
            }
        }

        // More than 60 row classes must be found, so a scan that finds almost nothing fails here.
        Assert.True(read.Count > 60);
        // Each row class's file is named by its full type name plus .json in the default
        // directory; the class name is the failure message.
        Assert.All(read, row => Assert.True(File.Exists(Path.Combine(Database.DefaultDirectory, row.FullName + ".json")), row.FullName));
        // A literal counts as an id when letters, an underscore and id characters follow in turn
        // and it doesn't end in an underscore. "Entity_MeleeMonster_03" gives the prefix Entity,
        // while "Item_" fails. Only prefixes in TableByPrefix are kept.
        var ids = strings.Select(x => Regex.Match(x, @"^([A-Za-z]+)_[A-Za-z0-9_%.]*[^_]$")).Where(x => x.Success && TableByPrefix.ContainsKey(x.Groups[1].Value));
        // Calls Search<T>(id) for the prefix's table through reflection; a null result means the
        // id has no row.
        Assert.All(ids, id => Assert.NotNull(typeof(Database).GetMethod(nameof(Database.Search))
            .MakeGenericMethod(TableByPrefix[id.Groups[1].Value]).Invoke(null, new object[] { id.Value })));
        // A blank path cell, here or in a row's own nested class, is an empty path.
        Assert.Equal("", Database.Search<Data.Weapons.Weapon>("Item_Hand").HitEffect.Path);
        Assert.Equal("", Database.Search<Data.Items.Item>("Item_Bread").Interaction.EatEffect.Path);
    }
}
