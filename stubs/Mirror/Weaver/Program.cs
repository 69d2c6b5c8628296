// Stand-in for Mirror's weaver: the part of its work the game's logic rests on in host mode.
// - A [Command] runs as a plain call here, so a `NetworkConnectionToClient sender = null` parameter
//   would stay null; as Mirror does for a host's command, it is filled with the host's connection
//   (NetworkServer.localConnection) when the caller passed none.
// - A [ClientRpc] or [TargetRpc] is sent, not run: ahead of its body goes
//   `if (WeavedRpcSent(<this method>, new object[] { <args> })) return;`, and the body runs when the
//   host's client handles the call in its network update (NetworkBehaviour.WeavedRpcSent).
//   A method that already sends itself through SendRPCInternal is left as it is, and so is one
//   outside a NetworkBehaviour.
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
        var rpcSent = module.ImportReference(stubs.GetType("Mirror.NetworkBehaviour").Methods.First(m => m.Name == "WeavedRpcSent"));
        // MethodBase.GetMethodFromHandle(RuntimeMethodHandle, RuntimeTypeHandle), from the core library the game references.
        var core = module.TypeSystem.CoreLibrary;
        var methodBase = new TypeReference("System.Reflection", "MethodBase", module, core);
        var getMethod = new MethodReference("GetMethodFromHandle", methodBase, methodBase);
        getMethod.Parameters.Add(new ParameterDefinition(new TypeReference("System", "RuntimeMethodHandle", module, core, true)));
        getMethod.Parameters.Add(new ParameterDefinition(new TypeReference("System", "RuntimeTypeHandle", module, core, true)));

        int commands = 0, rpcs = 0;
        foreach (var method in module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).ToList())
        {
            if (Has(method, "Mirror.CommandAttribute") && WeaveSender(method, localConnection)) commands++;
            if ((Has(method, "Mirror.ClientRpcAttribute") || Has(method, "Mirror.TargetRpcAttribute")) && WeaveRpc(module, method, rpcSent, getMethod)) rpcs++;
        }
        module.Write(new WriterParameters { WriteSymbols = hasSymbols });
        Console.WriteLine($"Mirror weaver stand-in: {commands} commands fill their sender, {rpcs} RPCs are sent");
        return 0;
    }

    static bool Has(MethodDefinition method, string attribute) => method.CustomAttributes.Any(a => a.AttributeType.FullName == attribute);

    static bool WeaveSender(MethodDefinition method, MethodReference localConnection)
    {
        var sender = method.Parameters.FirstOrDefault(p => p.ParameterType.FullName == "Mirror.NetworkConnectionToClient");
        if (sender == null) return false;
        var first = method.Body.Instructions[0];
        if (first.OpCode == OpCodes.Ldarg && first.Operand == sender && method.Body.Instructions[2].Operand is MethodReference m && m.FullName == localConnection.FullName) return false;
        // if (sender == null) sender = NetworkServer.localConnection;
        var il = method.Body.GetILProcessor();
        il.InsertBefore(first, il.Create(OpCodes.Ldarg, sender));
        il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
        il.InsertBefore(first, il.Create(OpCodes.Call, localConnection));
        il.InsertBefore(first, il.Create(OpCodes.Starg, sender));
        return true;
    }

    static bool IsNetworkBehaviour(TypeDefinition type)
    {
        for (var t = type.BaseType?.Resolve(); t != null; t = t.BaseType?.Resolve())
            if (t.FullName == "Mirror.NetworkBehaviour") return true;
        return false;
    }

    static bool WeaveRpc(ModuleDefinition module, MethodDefinition method, MethodReference rpcSent, MethodReference getMethod)
    {
        var body = method.Body.Instructions;
        if (!IsNetworkBehaviour(method.DeclaringType)) return false; // elsewhere the attribute does nothing, as in Mirror
        if (body.Any(i => i.Operand is MethodReference m && (m.FullName == rpcSent.FullName || m.Name == "SendRPCInternal"))) return false;
        if (method.DeclaringType.HasGenericParameters || method.HasGenericParameters) throw new NotSupportedException($"RPC in a generic type: {method.FullName}");
        // if (WeavedRpcSent(MethodBase.GetMethodFromHandle(<method>, <type>), new object[] { args })) return;
        var first = body[0];
        var il = method.Body.GetILProcessor();
        void Emit(Instruction instruction) => il.InsertBefore(first, instruction);
        Emit(il.Create(OpCodes.Ldarg_0));
        Emit(il.Create(OpCodes.Ldtoken, method));
        Emit(il.Create(OpCodes.Ldtoken, method.DeclaringType));
        Emit(il.Create(OpCodes.Call, getMethod));
        Emit(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
        Emit(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
        foreach (var parameter in method.Parameters)
        {
            Emit(il.Create(OpCodes.Dup));
            Emit(il.Create(OpCodes.Ldc_I4, parameter.Index));
            Emit(il.Create(OpCodes.Ldarg, parameter));
            if (parameter.ParameterType.IsValueType || parameter.ParameterType.IsGenericParameter) Emit(il.Create(OpCodes.Box, parameter.ParameterType));
            Emit(il.Create(OpCodes.Stelem_Ref));
        }
        Emit(il.Create(OpCodes.Call, rpcSent));
        Emit(il.Create(OpCodes.Brfalse, first));
        Emit(il.Create(OpCodes.Ret));
        return true;
    }
}
