// MUST match guids.h
using System;

namespace Miberia.WinPh2UAP.VSPackage
{
    /// <summary>
    /// Holds the package and command-set GUIDs as strings for attributes, plus a parsed Guid for
    /// building CommandIDs.
    /// </summary>
    static class GuidList
    {
        public const string guidVSPackage1PkgString = "08950927-3908-4881-a672-0bf1e4d507d9";
        public const string guidVSPackage1CmdSetString = "39edd406-fc17-4f4e-9a4b-4c05cc18fdef";

        public static readonly Guid guidVSPackage1CmdSet = new Guid(guidVSPackage1CmdSetString);
    };
}
