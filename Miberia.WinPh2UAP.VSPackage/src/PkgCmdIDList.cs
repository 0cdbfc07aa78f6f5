// PkgCmdID.cs
// MUST match PkgCmdID.h
namespace Miberia.WinPh2UAP.VSPackage
{
    static class PkgCmdIDList
    {
        /// <summary>
        /// Must equal the ID in the command table; together with the command set GUID it identifies
        /// the menu item.
        /// </summary>
        public const uint cmdidMyCommand = 0x100;

    };
}
