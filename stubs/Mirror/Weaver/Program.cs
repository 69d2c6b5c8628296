// Stand-in for Mirror's weaver: the part of its work the game's logic rests on in host mode. A
// [Command] runs as a plain call here, so a `NetworkConnectionToClient sender = null` parameter
// would stay null; as Mirror does for a host's command, it is filled with the host's connection
// (NetworkServer.localConnection) when the caller passed none.
// Usage: Weaver <game assembly> <Stubs.dll>   (rewrites the game assembly in place)
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Program
{
    static int Main(string[] args)
    {
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
        var hasSymbols = File.Exists(Path.ChangeExtension(args[0], ".pdb"));
        using var module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = hasSymbols, AssemblyResolver = resolver });
        using var stubs = ModuleDefinition.ReadModule(args[1]);
        var localConnection = module.ImportReference(stubs.GetType("Mirror.NetworkServer").Properties.First(p => p.Name == "localConnection").GetMethod);

        int woven = 0;
        foreach (var method in module.GetTypes().SelectMany(t => t.Methods))
        {
            if (!method.HasBody || !method.CustomAttributes.Any(a => a.AttributeType.FullName == "Mirror.CommandAttribute")) continue;
            var sender = method.Parameters.FirstOrDefault(p => p.ParameterType.FullName == "Mirror.NetworkConnectionToClient");
            if (sender == null) continue;
            var first = method.Body.Instructions[0];
            if (first.OpCode == OpCodes.Ldarg && first.Operand == sender && method.Body.Instructions[2].Operand is MethodReference m && m.FullName == localConnection.FullName) continue;
            // if (sender == null) sender = NetworkServer.localConnection;
            var il = method.Body.GetILProcessor();
            il.InsertBefore(first, il.Create(OpCodes.Ldarg, sender));
            il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
            il.InsertBefore(first, il.Create(OpCodes.Call, localConnection));
            il.InsertBefore(first, il.Create(OpCodes.Starg, sender));
            woven++;
        }
        module.Write(new WriterParameters { WriteSymbols = hasSymbols });
        Console.WriteLine($"Mirror weaver stand-in: {woven} commands fill their sender");
        return 0;
    }
}
