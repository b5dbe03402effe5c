/*
 * Adds a `MapHandler.GoToVoidRoutine(bool)` overload to Assembly-CSharp when only the
 * parameterless version exists. `Patch` first finds the `MapHandler` type, then looks for that
 * method's overloads. It checks that the parameterless one matches an exact three-instruction
 * shape. It then builds a sibling method whose body repeats that shape. If anything is unexpected,
 * it returns without changing anything, so the bool overload is only added when the iterator can
 * be reused unchanged.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

public static class Peak3GoToVoidBridge
{
    public static IEnumerable<string> TargetDLLs
    {
        get
        {
            // Only this assembly is offered for patching, and `Patch` still checks the name
            // itself.
            return new[] { "Assembly-CSharp.dll" };
        }
    }

    public static void Patch(AssemblyDefinition assembly)
    {
        // Safety guard: never touch an unexpected Cecil target.
        if (assembly == null || assembly.Name.Name != "Assembly-CSharp")
            return;

        TypeDefinition map = null;
        // Only top-level types of the main module are scanned, so a nested `MapHandler` would not
        // be found.
        foreach (TypeDefinition candidate in assembly.MainModule.Types)
        {
            if (candidate.FullName == "MapHandler")
            {
                map = candidate;
                break;
            }
        }

        // A target mismatch is common after updates and should be a no-op, not an error.
        if (map == null)
            return;

        MethodDefinition existingOverload = null;

        foreach (MethodDefinition method in map.Methods)
        {
            if (method.Name != "GoToVoidRoutine")
                continue;

            // This check returns before anything is added, so running the patch again on an
            // already patched assembly changes nothing.
            if (method.Parameters.Count == 1 &&
                method.Parameters[0].ParameterType.FullName == "System.Boolean")
            {
                // Idempotency: a prior successful patch should produce no change.
                Console.WriteLine("[PEAK 3 bridge] Boolean overload already exists; no change needed.");
                return;
            }

            if (method.Parameters.Count == 0)
                existingOverload = method;
        }

        // The method must be public, static, return `IEnumerator` and have exactly three
        // instructions; otherwise it exits silently.
        if (existingOverload == null ||
            !existingOverload.IsStatic ||
            !existingOverload.IsPublic ||
            existingOverload.ReturnType.FullName != "System.Collections.IEnumerator" ||
            !existingOverload.HasBody ||
            existingOverload.Body.Instructions.Count != 3)
        {
            return;
        }

        var originalInstructions = existingOverload.Body.Instructions;
        // Read before the shape check; the `as` cast yields null for a non-method operand, which
        // the check below rejects.
        MethodReference stateMachineConstructor = originalInstructions[1].Operand as MethodReference;

        // Verify the exact known shape: construct the iterator with argument 0.
        if (originalInstructions[0].OpCode != OpCodes.Ldc_I4_0 ||
            originalInstructions[1].OpCode != OpCodes.Newobj ||
            originalInstructions[2].OpCode != OpCodes.Ret ||
            stateMachineConstructor == null ||
            stateMachineConstructor.DeclaringType.FullName != "MapHandler/<GoToVoidRoutine>d__66" ||
            stateMachineConstructor.Parameters.Count != 1 ||
            stateMachineConstructor.Parameters[0].ParameterType.FullName != "System.Int32")
        {
            return;
        }

        // Copying the name, attributes and return type keeps the new overload public and static
        // like the original.
        MethodDefinition compatibilityOverload = new MethodDefinition(
            existingOverload.Name,
            existingOverload.Attributes,
            existingOverload.ReturnType);
        compatibilityOverload.Parameters.Add(new ParameterDefinition(
            "clearStatus",
            ParameterAttributes.None,
            assembly.MainModule.TypeSystem.Boolean));

        var il = compatibilityOverload.Body.GetILProcessor();

        // The bool argument is never loaded, so both overloads build the iterator with the same
        // constant 0 and `clearStatus` has no effect.
        il.Append(il.Create(OpCodes.Ldc_I4_0));
        il.Append(il.Create(OpCodes.Newobj, stateMachineConstructor));
        il.Append(il.Create(OpCodes.Ret));

        // Only `IteratorStateMachineAttribute` is copied, reusing its arguments, so both methods
        // name the same iterator type.
        foreach (CustomAttribute attribute in existingOverload.CustomAttributes)
        {
            if (attribute.AttributeType.FullName == "System.Runtime.CompilerServices.IteratorStateMachineAttribute")
            {
                var copiedAttribute = new CustomAttribute(attribute.Constructor);
                foreach (CustomAttributeArgument argument in attribute.ConstructorArguments)
                    copiedAttribute.ConstructorArguments.Add(argument);
                compatibilityOverload.CustomAttributes.Add(copiedAttribute);
            }
        }

        // Added last, so every earlier return leaves `MapHandler` unchanged.
        map.Methods.Add(compatibilityOverload);
        Console.WriteLine("[PEAK 3 bridge] Added MapHandler.GoToVoidRoutine(bool) compatibility overload.");
    }
}
