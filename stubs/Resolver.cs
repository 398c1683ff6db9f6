// Stand-in for the type-token resolver. The real one resolves metadata tokens of the built
// product; this one returns, for each token that a line of the code passes, the handle of the
// type that line needs.
using System;
using System.ComponentModel.Design;
using System.Reflection;
using Licensing;

namespace Resources
{
    internal static class Resolver
    {
        internal static RuntimeTypeHandle ResolveTypeHandle(int token)
        {
            switch (token)
            {
                case 33554537:
                    return typeof(HardwareIdentifier).TypeHandle;
                case 33554545:
                    return typeof(HardwareIdentifier).GetNestedType("LicenseValidator", BindingFlags.NonPublic).TypeHandle;
                case 16777636:
                    return typeof(ITypeResolutionService).TypeHandle;
                default:
                    throw new ArgumentOutOfRangeException("token");
            }
        }
    }
}
