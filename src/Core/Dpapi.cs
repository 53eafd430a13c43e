/*
 * Wraps Windows DPAPI (current-user scope) for the stored session token. Where DPAPI is not
 * available, or the data can't be read, both calls give null and the token is not kept on disk.
 */
using System.Security.Cryptography;

namespace Obdavel.Scada.Core;

public static class Dpapi
{
    public static byte[]? Protect(byte[] data)
    {
        try
        {
            return OperatingSystem.IsWindows() ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser) : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static byte[]? Unprotect(byte[] data)
    {
        try
        {
            return OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser) : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
