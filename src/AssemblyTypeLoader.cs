/*
 * Lists an assembly's types, tolerating partial load failures so that scanning and validation
 * continue with the types that did load.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace HiMediator;

internal static class AssemblyTypeLoader
{
    [RequiresUnreferencedCode("Assembly.GetTypes cannot guarantee that trimmed types are present.")]
    internal static IReadOnlyList<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load appear here as nulls.
            return ex.Types.OfType<Type>().ToArray();
        }
    }
}
