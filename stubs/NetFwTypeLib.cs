// Stand-in for NetFwTypeLib, Windows' firewall COM interop assembly, which no package registry
// serves. It holds only what the port checks in Form1.Verification.cs use. Under Mono the COM
// object itself cannot be activated, so those checks report that error.
using System.Collections;

namespace NetFwTypeLib
{
    public interface INetFwPolicy2
    {
        IEnumerable Rules { get; }
    }

    public interface INetFwRule
    {
        string Name { get; }
    }
}
