using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace AutoUpdater.Services;

/// <summary>
/// Reads the Windows Installer database through msi.dll (Windows only).
/// </summary>
internal static class MsiProductStateValidator
{
    private const uint ErrorNoMoreItems = 259;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);

    /// <summary>
    /// The product codes of the installed products that share the upgrade code.
    /// </summary>
    internal static IEnumerable<string> GetProductCodes(string upgradeCode)
    {
        for (uint index = 0; ; index++)
        {
            // A product code is a GUID in braces: 38 characters and the terminating null.
            var productCode = new StringBuilder(39);
            var result = MsiEnumRelatedProducts(upgradeCode, 0, index, productCode);
            if (result == ErrorNoMoreItems)
            {
                yield break;
            }

            if (result != 0)
            {
                throw new Win32Exception((int)result);
            }

            yield return productCode.ToString();
        }
    }
}
