using System.Reflection;
using System.Runtime.CompilerServices;

namespace EtabsWebBridge;

/// <summary>
/// Prepares every method of the bridge (<see cref="RuntimeHelpers.PrepareMethod"/>), so one
/// that this ETABS's API can't bind shows here instead of as an error on the first request.
/// </summary>
internal static class SelfCheck
{
    public static (int BodiesChecked, List<string> Problems) Run()
    {
        var problems = new List<string>();
        int bodies = 0;
        // A type that can't load throws here; report it like any other problem rather than
        // crashing before any window exists.
        Type[] types;
        try
        {
            // Without the resolver in place, every type using CSiAPIv1 would fail to load here.
            types = typeof(SelfCheck).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exc)
        {
            types = exc.Types.Where(t => t != null).ToArray()!;
            problems.AddRange(exc.LoaderExceptions.Where(e => e != null).Select(e => e!.Message).Distinct());
        }
        foreach (var t in types)
        {
            // Open generic types cannot be prepared without type arguments, so they are skipped.
            if (t.Namespace != "EtabsWebBridge" || t.ContainsGenericParameters)
                continue;
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Abstract, extern and generic definitions have no body to compile.
                if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() is null)
                    continue;
                bodies++;
                // JIT-compiling the method makes CSiAPIv1 members it references bind now, so a
                // missing one shows up as a problem here.
                try { RuntimeHelpers.PrepareMethod(m.MethodHandle); }
                catch (Exception exc) { problems.Add($"{t.Name}.{m.Name}: {exc.GetBaseException().Message}"); }
            }
        }
        return (bodies, problems);
    }
}
