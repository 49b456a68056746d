/*
 * Declares an empty attribute for assemblies that may be applied more than once, taking one
 * assembly name.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
{
}
