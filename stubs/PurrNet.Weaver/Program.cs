// Stands in for PurrNet's weaver: after the game's assembly compiles, each [ServerRpc]/[ObserversRpc]/[TargetRpc]
// method keeps its name and signature but its body moves to "<name>__RpcBody"; the method itself now asks
// PurrNet.RpcRouter.Route(this, name, args) and runs the body only where the replacement says it runs.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace PurrNet.Weaver
{
    internal static class Program
    {
        private const string Marker = "<PurrNetWoven>";
        internal const string BodySuffix = "__RpcBody";

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PurrNet.Weaver <assembly.dll> [reference directories...]");
                return 2;
            }
            string path = args[0];
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            foreach (var dir in args.Skip(1)) resolver.AddSearchDirectory(dir);
            bool symbols = File.Exists(Path.ChangeExtension(path, ".pdb"));
            using var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters
            {
                InMemory = true, AssemblyResolver = resolver, ReadSymbols = symbols,
            });
            var module = assembly.MainModule;
            if (module.Types.Any(t => t.Name == Marker))
            {
                Console.WriteLine($"PurrNet.Weaver: {Path.GetFileName(path)} is already woven.");
                return 0;
            }
            var purrNet = module.AssemblyReferences.FirstOrDefault(r => r.Name == "PurrNet");
            if (purrNet == null) return 0;
            var router = new TypeReference("PurrNet", "RpcRouter", module, purrNet);
            var route = new MethodReference("Route", module.TypeSystem.Boolean, router);
            route.Parameters.Add(new ParameterDefinition(module.TypeSystem.Object));
            route.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            route.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

            int woven = 0;
            foreach (var type in module.GetTypes().ToList())
            foreach (var method in type.Methods.ToList())
            {
                if (!IsRpc(method)) continue;
                // Generic RPCs and RPCs that return a value are left as written here, so they run
                // only where they are called, unlike PurrNet, which routes generic RPCs and
                // awaitable RPCs with return values over the network.
                if (!method.HasBody || method.ReturnType.MetadataType != MetadataType.Void || method.HasGenericParameters || type.HasGenericParameters ||
                    method.Parameters.Any(p => p.ParameterType.IsByReference))
                {
                    Console.WriteLine($"PurrNet.Weaver: {type.FullName}.{method.Name} left as written (unsupported shape).");
                    continue;
                }
                Weave(module, type, method, route);
                woven++;
            }
            module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed,
                module.TypeSystem.Object));
            assembly.Write(path, new WriterParameters { WriteSymbols = symbols });
            Console.WriteLine($"PurrNet.Weaver: routed {woven} RPC methods of {Path.GetFileName(path)}.");
            return 0;
        }

        private static bool IsRpc(MethodDefinition method) => method.CustomAttributes.Any(a =>
            a.AttributeType.Namespace == "PurrNet" &&
            a.AttributeType.Name is "ServerRpcAttribute" or "ObserversRpcAttribute" or "TargetRpcAttribute");

        private static void Weave(ModuleDefinition module, TypeDefinition type, MethodDefinition method, MethodReference route)
        {
            // The body moves to a private method with the same parameters.
            var body = new MethodDefinition(method.Name + BodySuffix,
                MethodAttributes.Private | MethodAttributes.HideBySig | (method.IsStatic ? MethodAttributes.Static : 0),
                method.ReturnType);
            foreach (var p in method.Parameters) body.Parameters.Add(new ParameterDefinition(p.Name, ParameterAttributes.None, p.ParameterType));
            type.Methods.Add(body);

            var from = method.Body;
            var to = body.Body;
            to.InitLocals = from.InitLocals;
            to.MaxStackSize = from.MaxStackSize;
            foreach (var v in from.Variables) to.Variables.Add(v);
            foreach (var instruction in from.Instructions)
            {
                if (instruction.Operand is ParameterDefinition p)
                    instruction.Operand = p.Index < 0 ? to.ThisParameter : body.Parameters[p.Index];
                to.Instructions.Add(instruction);
            }
            foreach (var handler in from.ExceptionHandlers) to.ExceptionHandlers.Add(handler);
            var debug = method.DebugInformation;
            if (debug.HasSequencePoints)
                foreach (var point in debug.SequencePoints) body.DebugInformation.SequencePoints.Add(point);
            body.DebugInformation.Scope = debug.Scope;
            debug.Scope = null;
            debug.SequencePoints.Clear();

            // The method itself: RpcRouter.Route(this, name, new object[] { args }) ? body(args) : return.
            var fresh = new MethodBody(method);
            method.Body = fresh;
            var il = fresh.GetILProcessor();
            var end = il.Create(OpCodes.Ret);
            il.Emit(method.IsStatic ? OpCodes.Ldnull : OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, method.Name);
            il.Emit(OpCodes.Ldc_I4, method.Parameters.Count);
            il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                var p = method.Parameters[i];
                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldarg, p);
                if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) il.Emit(OpCodes.Box, p.ParameterType);
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Call, route);
            il.Emit(OpCodes.Brfalse, end);
            if (!method.IsStatic) il.Emit(OpCodes.Ldarg_0);
            foreach (var p in method.Parameters) il.Emit(OpCodes.Ldarg, p);
            il.Emit(OpCodes.Call, body);
            il.Append(end);
        }
    }
}
