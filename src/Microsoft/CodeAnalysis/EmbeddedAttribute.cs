namespace Microsoft.CodeAnalysis;

/// <summary>
/// The presence of this attribute indicates that a given type and all types it is composed of are embedded
/// from a source generator. This information is useful to tooling and explicitly doesn't want to appear on
/// any generated type.
/// </summary>
internal sealed class EmbeddedAttribute : Attribute
{
}
