using ZLinq;

// ZLinq's drop-in LINQ for IEnumerable, in namespace ZLinq (src/GiantHammer.cs calls
// ZLinqDropInExtensions by name).
[assembly: ZLinqDropIn("ZLinq", DropInGenerateTypes.Enumerable)]
