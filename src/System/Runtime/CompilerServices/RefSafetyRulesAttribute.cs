/*
 * Declares a module-level attribute, allowed once per module and not inherited, that carries a
 * single integer version in a public readonly field.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        /// <param name="version">The C# version the binary was compiled with.</param>
        public RefSafetyRulesAttribute(int version) => this.Version = version;
    }
}
