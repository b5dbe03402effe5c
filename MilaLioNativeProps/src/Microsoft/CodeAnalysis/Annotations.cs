/*
 * Declares compiler-facing attributes: an embedded marker attribute and a module attribute holding
 * a ref-safety-rules version number.
 */
namespace Microsoft.CodeAnalysis { internal sealed class EmbeddedAttribute:System.Attribute{ } }
namespace System.Runtime.CompilerServices {
 [System.AttributeUsage(System.AttributeTargets.Module,Inherited=false,AllowMultiple=false)]
 internal sealed class RefSafetyRulesAttribute:System.Attribute{ public readonly int Version; public RefSafetyRulesAttribute(int version){Version=version;} }
}
