/*
 * Holds the XML namespace shared by the NetPath data-contract enums.
 */
namespace ValteMex.NetPath.Shared
{
    public static class Strings
    {
        public const string NetPathServiceNamespace = "http://schemas.vendor.example/2008/NetPath";
    }
}
