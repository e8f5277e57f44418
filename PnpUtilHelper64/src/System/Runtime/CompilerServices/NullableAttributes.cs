using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// A compiler emitted attribute that contains flags that represent the nullability
    /// of the type to which it is applied.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag is stored as a one-element array so readers always see NullableFlags as an
        /// array.
        /// </summary>
        public NullableAttribute(byte flag)
        {
            NullableFlags = new byte[] { flag };
        }

        public NullableAttribute(byte[] flags)
        {
            // The array is kept as given, not copied, so later changes by the caller show through.
            NullableFlags = flags;
        }
    }

    /// <summary>
    /// A compiler emitted attribute that contains flags that represent the nullability
    /// of the type to which it is applied and specifies a default nullability for
    /// all child members of this type that do not have a NullableAttribute of thier
    /// own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        /// <summary>
        /// The flag is the default nullability for members of the marked type that carry no
        /// NullableAttribute of their own.
        /// </summary>
        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }
}
