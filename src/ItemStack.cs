/*
 * Pairs an item id with an amount as a MemoryPack-serializable value type, with equality and
 * hashing based on both fields.
 */
using MemoryPack;
using System;

[MemoryPackable]
public partial struct ItemStack {
    public string Id { get; set; }
    public int Amount { get; set; }

    // 空のスタック
    public static ItemStack Empty => new ItemStack { Id = string.Empty, Amount = 0 };

    // 生成ヘルパー
    public static ItemStack Create(string id, int amount) => new ItemStack { Id = id, Amount = amount };

    public override string ToString() => $"{Id} x{Amount}";
    /// <summary>
    /// Ids compare by ordinal string equality, so default(ItemStack), whose Id is null, does not
    /// equal Empty.
    /// </summary>
    public static bool operator ==(ItemStack a, ItemStack b) => a.Id == b.Id && a.Amount == b.Amount;
    public static bool operator !=(ItemStack a, ItemStack b) => !(a == b);
    public override bool Equals(object obj) => obj is ItemStack other && this == other;
    /// <summary>
    /// Hashes the same two fields that == compares, so equal stacks get equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Amount);
}
