// Stand-in for the licence manager, another program, which answers whether a product is licensed.
// This stand-in refuses every key, always.
namespace Stubs
{
    public static class LicenseManager {
        public static bool isLicensed(string assembly, string id, string bundle, string key) => false;
    }
}
