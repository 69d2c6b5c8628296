using ZLinq;

// ZLinq's drop-in LINQ for collections, in namespace ZLinq (src/GiantHammer.cs calls
// ZLinqDropInExtensions by name).
[assembly: ZLinqDropIn("ZLinq", DropInGenerateTypes.Enumerable)]
