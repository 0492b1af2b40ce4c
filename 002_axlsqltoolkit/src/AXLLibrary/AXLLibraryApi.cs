/*
 * Defines an enum of service types whose single member, RisPort, equals 1.
 */
using System.Net.Security;
using System.Security.Authentication;

namespace AXLLibrary
{
    public enum AXLServiceType
    {
        RisPort = 1,
    }
}
