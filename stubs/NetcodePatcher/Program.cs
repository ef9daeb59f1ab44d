// Stand-in for Netcode's RPC code generation (NGO's ILPP): rewrites a compiled assembly in place so that every method
// carrying [Unity.Netcode.Rpc] first hands the call to the Unity.Netcode stand-in, which routes it to the right side.
// The prologue put at the top of each such method is
//     if (NetworkBehaviour.__RpcIntercept(this, methodof(ThisMethod), new object[] { arg0, arg1, ... })) return;
// __RpcIntercept returns false only while the stand-in itself runs the body, so the body runs where it is routed.
// Usage: NetcodePatcher <assembly.dll> [folder or file of a reference ...]   (a woven method is left as it is: running twice is harmless)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace NetcodePatcher
{
    public static class Program
    {
        const string RpcAttribute = "Unity.Netcode.RpcAttribute";
        const string InterceptName = "__RpcIntercept";

        public static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: NetcodePatcher <assembly.dll> [reference folder or file ...]"); return 2; }
            try
            {
                int woven = Weave(args[0], args.Skip(1));
                Console.WriteLine("NetcodePatcher: " + Path.GetFileName(args[0]) + ": " + woven + " RPC method(s) woven");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(args[0] + ": error NETCODE001: " + e.Message);
                return 1;
            }
        }

        /// <summary>Weaves the assembly at path in place; returns how many methods got a prologue.</summary>
        public static int Weave(string path, IEnumerable<string> references)
        {
            string pdb = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdb);
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            foreach (var dir in references.Select(r => Directory.Exists(r) ? Path.GetFullPath(r) : Path.GetDirectoryName(Path.GetFullPath(r))).Distinct())
                resolver.AddSearchDirectory(dir);

            var parameters = new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = symbols };
            if (symbols) { parameters.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb)); parameters.SymbolReaderProvider = new PortablePdbReaderProvider(); }
            int count = 0;
            using (var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), parameters))
            {
                var module = assembly.MainModule;
                MethodReference intercept = null;
                foreach (var type in module.GetTypes())
                    foreach (var method in type.Methods)
                    {
                        // Only this exact attribute name is matched. A method marked with an
                        // attribute derived from it, as Netcode's [ServerRpc] and [ClientRpc] are,
                        // is skipped here, while Netcode's own code generation weaves those too.
                        if (!method.CustomAttributes.Any(a => a.AttributeType.FullName == RpcAttribute)) continue;
                        if (IsWoven(method)) continue;
                        if (method.IsStatic || !method.HasBody || method.ReturnType.MetadataType != MetadataType.Void)
                            throw new InvalidOperationException(method.FullName + ": an RPC must be a non-static void method with a body");
                        intercept ??= InterceptReference(module);
                        AddPrologue(method, intercept);
                        count++;
                    }
                if (count == 0) return 0;
                var writer = new WriterParameters { WriteSymbols = symbols };
                if (symbols) writer.SymbolWriterProvider = new PortablePdbWriterProvider();
                var bytes = new MemoryStream();
                var symbolBytes = symbols ? new MemoryStream() : null;
                if (symbols) writer.SymbolStream = symbolBytes;
                assembly.Write(bytes, writer);
                File.WriteAllBytes(path, bytes.ToArray());
                if (symbols) File.WriteAllBytes(pdb, symbolBytes.ToArray());
            }
            return count;
        }

        static bool IsWoven(MethodDefinition method) =>
            method.HasBody && method.Body.Instructions.Take(64).Any(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference m && m.Name == InterceptName);

        /// <summary>bool Unity.Netcode.NetworkBehaviour::__RpcIntercept(NetworkBehaviour, RuntimeMethodHandle, object[]) in UnityEngine.</summary>
        static MethodReference InterceptReference(ModuleDefinition module)
        {
            var engine = module.AssemblyReferences.FirstOrDefault(r => r.Name == "UnityEngine")
                ?? throw new InvalidOperationException("the assembly has [Rpc] methods but does not reference UnityEngine");
            var behaviour = new TypeReference("Unity.Netcode", "NetworkBehaviour", module, engine, false);
            var handle = new TypeReference("System", "RuntimeMethodHandle", module, module.TypeSystem.CoreLibrary, true);
            var method = new MethodReference(InterceptName, module.TypeSystem.Boolean, behaviour) { HasThis = false };
            method.Parameters.Add(new ParameterDefinition(behaviour));
            method.Parameters.Add(new ParameterDefinition(handle));
            method.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
            return method;
        }

        static void AddPrologue(MethodDefinition method, MethodReference intercept)
        {
            var body = method.Body;
            var il = body.GetILProcessor();
            var first = body.Instructions[0];
            var code = new List<Instruction>
            {
                il.Create(OpCodes.Ldarg_0),
                il.Create(OpCodes.Ldtoken, method),
                il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
                il.Create(OpCodes.Newarr, method.Module.TypeSystem.Object),
            };
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                var p = method.Parameters[i];
                if (p.ParameterType.IsByReference) throw new InvalidOperationException(method.FullName + ": RPC parameters cannot be ref or out");
                code.Add(il.Create(OpCodes.Dup));
                code.Add(il.Create(OpCodes.Ldc_I4, i));
                code.Add(il.Create(OpCodes.Ldarg, p));
                // Every argument is boxed into the object array, whatever its type. Netcode's code
                // generation instead writes arguments with its serializers and refuses a parameter
                // type it cannot serialize.
                if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) code.Add(il.Create(OpCodes.Box, p.ParameterType));
                code.Add(il.Create(OpCodes.Stelem_Ref));
            }
            code.Add(il.Create(OpCodes.Call, intercept));
            code.Add(il.Create(OpCodes.Brfalse, first));
            code.Add(il.Create(OpCodes.Ret));
            foreach (var instruction in code) il.InsertBefore(first, instruction);
        }
    }
}
