/*
 * Declares internal attribute types under the names C# looks up for nullable annotations,
 * ref-safety rules and embedded types. This lets the assembly carry that metadata on a target
 * framework that does not ship these types. Each type only stores its constructor argument in a
 * readonly field.
 */
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Marks types as embedded in this assembly, so other compilations that reference it do not
    /// bind to them.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

#pragma warning disable CS1591
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(
        System.AttributeTargets.Class |
        System.AttributeTargets.Property |
        System.AttributeTargets.Field |
        System.AttributeTargets.Event |
        System.AttributeTargets.Parameter |
        System.AttributeTargets.ReturnValue |
        System.AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : System.Attribute
    {
        /// <summary>
        /// One byte per type position, covering the outer type and then its nested type arguments.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single byte is wrapped in a one-element array, so readers only ever handle the array
        /// form.
        /// </summary>
        public NullableAttribute(byte b)     { NullableFlags = new byte[] { b }; }
        public NullableAttribute(byte[] b)   { NullableFlags = b; }
    }

    [System.AttributeUsage(
        System.AttributeTargets.Class |
        System.AttributeTargets.Struct |
        System.AttributeTargets.Method |
        System.AttributeTargets.Interface |
        System.AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : System.Attribute
    {
        /// <summary>
        /// Default nullability for members inside the annotated scope that carry no
        /// NullableAttribute of their own.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte b) { Flag = b; }
    }

    [System.AttributeUsage(
        System.AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        /// <summary>
        /// Module-wide version of the ref-safety rules that the module was built under.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int b) { Version = b; }
    }
}
