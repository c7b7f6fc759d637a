/*
 * The static constructor hooks the domain's resource and assembly resolve events, then loads an
 * assembly whose name is computed from the executing one.
 */
using System;
using System.Reflection;

namespace Licensing;

internal sealed partial class AssemblyResolver
{
    private static readonly Assembly resolvedAssembly;

    static AssemblyResolver() {
        AppDomain.CurrentDomain.ResourceResolve += ag;
        AppDomain.CurrentDomain.AssemblyResolve += af;
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        string assemblyName = af(executingAssembly);
        resolvedAssembly = Assembly.Load(assemblyName);
    }
}
