using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// The [Embedded] attribute is used to mark a type that is included in a compilation only for its use from other modules.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
