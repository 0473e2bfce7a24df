/*
 * Empty sealed type, with a private constructor so it can never be instantiated.
 */
using System.Runtime.CompilerServices;

namespace Belrorel.Pos.Application;

/// <summary>Anchor for assembly scanning in DI setup.</summary>
public sealed class AssemblyMarker
{
    private AssemblyMarker()
    {
    }
}
