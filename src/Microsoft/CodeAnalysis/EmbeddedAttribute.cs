namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that the type declaring this attribute needs to be compiled into other assemblies
    /// that reference its assembly, rather than being of use only to its defining assembly.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
