/*
 * Declares a sealed marker attribute that can be applied to any target and is excluded from code
 * coverage.
 */
namespace Microsoft.CodeAnalysis;

[global::System.AttributeUsage(global::System.AttributeTargets.All)]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class EmbeddedAttribute : global::System.Attribute;
