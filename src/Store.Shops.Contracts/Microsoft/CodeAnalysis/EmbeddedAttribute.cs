/*
 * Defines an internal sealed marker attribute with no members, allowed on any target and excluded
 * from code coverage.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.All)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class EmbeddedAttribute : Attribute 
    {
        public EmbeddedAttribute() { }
    }
}
