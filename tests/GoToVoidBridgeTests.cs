using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx.Preloader;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

public class GoToVoidBridgeTests
{
    // A game assembly whose MapHandler.GoToVoidRoutine() is an iterator as the compiler builds it:
    // ldc.i4.0, newobj of its state machine's .ctor(int32), ret, marked [IteratorStateMachine].
    static byte[] GameAssembly(string stateMachine = "<GoToVoidRoutine>d__66", string change = null)
    {
        AssemblyDefinition assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Assembly-CSharp", new Version(1, 0)), "Assembly-CSharp.dll", ModuleKind.Dll);
        ModuleDefinition module = assembly.MainModule;
        TypeDefinition map = new TypeDefinition("", "MapHandler", TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object);
        TypeDefinition machine = new TypeDefinition("", stateMachine, TypeAttributes.NestedPrivate | TypeAttributes.Sealed, module.TypeSystem.Object);
        machine.Interfaces.Add(new InterfaceImplementation(module.ImportReference(typeof(IEnumerator))));
        module.Types.Add(map);
        map.NestedTypes.Add(machine);
        MethodDefinition Method(TypeDefinition owner, string name, MethodAttributes attributes, TypeReference result, params OpCode[] body)
        {
            MethodDefinition m = new MethodDefinition(name, attributes | MethodAttributes.HideBySig, result);
            foreach (OpCode op in body) m.Body.Instructions.Add(Instruction.Create(op));
            owner.Methods.Add(m);
            return m;
        }
        const MethodAttributes Slot = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot;
        MethodDefinition ctor = Method(machine, ".ctor", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, module.TypeSystem.Void);
        ctor.Parameters.Add(new ParameterDefinition("state", ParameterAttributes.None, module.TypeSystem.Int32));
        ctor.Body.Instructions.Add(Instruction.Create(OpCodes.Ldarg_0));
        ctor.Body.Instructions.Add(Instruction.Create(OpCodes.Call, module.ImportReference(typeof(object).GetConstructor(Type.EmptyTypes))));
        ctor.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
        Method(machine, "MoveNext", Slot, module.TypeSystem.Boolean, OpCodes.Ldc_I4_0, OpCodes.Ret);
        Method(machine, "get_Current", Slot | MethodAttributes.SpecialName, module.TypeSystem.Object, OpCodes.Ldnull, OpCodes.Ret);
        Method(machine, "Reset", Slot, module.TypeSystem.Void, OpCodes.Ret);
        MethodAttributes routineAttributes = MethodAttributes.Public | (change == "instance" ? 0 : MethodAttributes.Static);
        MethodDefinition routine = Method(map, "GoToVoidRoutine", routineAttributes, module.ImportReference(typeof(IEnumerator)));
        routine.Body.Instructions.Add(Instruction.Create(OpCodes.Ldc_I4_0));
        routine.Body.Instructions.Add(Instruction.Create(OpCodes.Newobj, ctor));
        if (change == "extra step") routine.Body.Instructions.Add(Instruction.Create(OpCodes.Nop));
        routine.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
        CustomAttribute iterator = new CustomAttribute(module.ImportReference(typeof(IteratorStateMachineAttribute).GetConstructor(new[] { typeof(Type) })));
        iterator.ConstructorArguments.Add(new CustomAttributeArgument(module.ImportReference(typeof(Type)), machine));
        routine.CustomAttributes.Add(iterator);
        MemoryStream stream = new MemoryStream();
        assembly.Write(stream);
        return stream.ToArray();
    }

    // Starts the game over the given game assembly; returns it as the preloader patched it.
    static byte[] StartWith(byte[] game, out string log)
    {
        log = Session.Start(root => File.WriteAllBytes(Path.Combine(root, "PEAK_Data", "Managed", "Assembly-CSharp.dll"), game)).Log;
        MemoryStream stream = new MemoryStream();
        Preloader.PatchedAssemblies["Assembly-CSharp.dll"].Write(stream);
        return stream.ToArray();
    }

    static MethodDefinition[] Routines(byte[] game) =>
        AssemblyDefinition.ReadAssembly(new MemoryStream(game)).MainModule.GetType("MapHandler").Methods.Where(m => m.Name == "GoToVoidRoutine").ToArray();

    [Fact]
    public void PreloaderAddsTheBoolRoutineOnceAndItStartsTheSameIterator()
    {
        byte[] patched = StartWith(GameAssembly(), out string log);
        Assert.Contains("[PEAK 3 bridge] Added MapHandler.GoToVoidRoutine(bool) compatibility overload.", log);
        MethodDefinition added = Routines(patched).Single(m => m.Parameters.Count == 1);
        Assert.Equal("System.Boolean", added.Parameters[0].ParameterType.FullName);
        Assert.Contains(added.CustomAttributes, a => a.AttributeType.Name == "IteratorStateMachineAttribute");

        AssemblyLoadContext context = new AssemblyLoadContext("patched-game", true);
        try
        {
            Type map = context.LoadFromStream(new MemoryStream(patched)).GetType("MapHandler");
            IEnumerator routine = (IEnumerator)map.GetMethod("GoToVoidRoutine", new[] { typeof(bool) }).Invoke(null, new object[] { true });
            Assert.Equal("<GoToVoidRoutine>d__66", routine.GetType().Name);
            Assert.False(routine.MoveNext());
        }
        finally { context.Unload(); }

        byte[] again = StartWith(patched, out log);
        Assert.Contains("[PEAK 3 bridge] Boolean overload already exists; no change needed.", log);
        Assert.Equal(2, Routines(again).Length);
    }

    [Theory]
    [InlineData("<GoToVoidRoutine>d__65", null)]
    [InlineData("<GoToVoidRoutine>d__66", "extra step")]
    [InlineData("<GoToVoidRoutine>d__66", "instance")]
    public void RoutineOfAnyOtherShapeIsLeftAlone(string stateMachine, string change)
    {
        byte[] patched = StartWith(GameAssembly(stateMachine, change), out string log);
        Assert.Single(Routines(patched));
        Assert.DoesNotContain("[PEAK 3 bridge]", log);
    }
}
