/*
 * Encrypts and decrypts the wallet unlock passphrase with Windows DPAPI under the current user
 * account, through P/Invoke calls into crypt32 and kernel32. Both public methods derive the same
 * entropy from the keystore path, so a blob protected for one wallet file unprotects only with
 * that same resolved path. Each method copies managed bytes into HGlobal blocks, calls DPAPI,
 * copies the result back, then frees every native buffer in finally.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ZallaLor;

/// <summary>
/// Windows DPAPI vault binding the wallet unlock passphrase to the logged-in
/// Windows account.
/// </summary>
internal static class WindowsDpapiVault
{
    /// <summary>
    /// Passed as dwFlags so DPAPI fails instead of showing any prompt.
    /// </summary>
    private const uint CryptProtectUiForbidden = 0x1;

    /// <summary>
    /// Sequential layout matches the native DATA_BLOB: a byte count followed by a data pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string? szDataDescr,
        ref DataBlob pOptionalEntropy, nint pvReserved, nint pPromptStruct, uint dwFlags, out DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, nint ppszDataDescr,
        ref DataBlob pOptionalEntropy, nint pvReserved, nint pPromptStruct, uint dwFlags, out DataBlob pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint hMem);

    private static byte[] EntropyFor(string keystorePath)
    {
        // Bind ciphertext to the keystore path so a protected blob cannot be
        // unprotected for a different wallet file.
        var full = Path.GetFullPath(keystorePath).ToLowerInvariant();
        // GetFullPath plus lower-casing makes relative paths and paths differing only in case give
        // the same 32-byte hash.
        return SHA256.HashData(Encoding.UTF8.GetBytes("ZALLALOR-DPAPI-V2|" + full));
    }

    /// <summary>
    /// The caller owns the returned pointer and must release it with Marshal.FreeHGlobal.
    /// </summary>
    private static DataBlob AllocBlob(byte[] data)
    {
        var ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return new DataBlob { cbData = data.Length, pbData = ptr };
    }

    public static byte[] ProtectForCurrentUser(string passphrase, string keystorePath)
    {
        var plain = Encoding.UTF8.GetBytes(passphrase);
        var entropy = EntropyFor(keystorePath);
        var inBlob = AllocBlob(plain);
        var entBlob = AllocBlob(entropy);
        var outBlob = new DataBlob();
        try
        {
            if (!CryptProtectData(ref inBlob, "ELVARO Testnet Wallet Unlock", ref entBlob,
                    IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out outBlob))
            {
                // SetLastError = true on the import lets GetLastWin32Error report the failing
                // call's code here.
                throw new CryptographicException(
                    $"Windows DPAPI protect failed (Win32 error {Marshal.GetLastWin32Error()}).");
            }

            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            Marshal.FreeHGlobal(inBlob.pbData);
            Marshal.FreeHGlobal(entBlob.pbData);
            // DPAPI allocates the output with LocalAlloc, so it is freed with LocalFree, and only
            // when the call set a pointer.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }

    /// <summary>
    /// Unprotect returns the passphrase as a managed string.
    /// </summary>
    public static string UnprotectForCurrentUser(byte[] protectedBytes, string keystorePath)
    {
        // The path must resolve as it did at protect time; otherwise the entropy differs and the
        // exception below is thrown.
        var entropy = EntropyFor(keystorePath);
        var inBlob = AllocBlob(protectedBytes);
        var entBlob = AllocBlob(entropy);
        var outBlob = new DataBlob();
        try
        {
            if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob,
                    IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out outBlob))
            {
                throw new CryptographicException(
                    $"Windows DPAPI unprotect failed (Win32 error {Marshal.GetLastWin32Error()}).");
            }

            var plainBytes = new byte[outBlob.cbData];
            try
            {
                Marshal.Copy(outBlob.pbData, plainBytes, 0, outBlob.cbData);
                return Encoding.UTF8.GetString(plainBytes);
            }
            finally
            {
                // Zeroes the byte copy once it has been decoded into the returned string.
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
            Marshal.FreeHGlobal(entBlob.pbData);
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }
}
