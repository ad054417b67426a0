/*
 * Encrypts and decrypts byte arrays with Windows DPAPI so that protected data is tied to this
 * machine. Both public entry points validate their input and share one Transform routine.
 * Transform copies the bytes into unmanaged memory, calls crypt32, copies the result back into a
 * managed array, then wipes and frees the native buffers.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Albetec.Licensing.Client;

internal static class NativeDpapi
{
    private const int CryptProtectUiForbidden = 0x1;
    /// <summary>
    /// Machine scope lets any account on the same machine unprotect the data, instead of only the
    /// current user.
    /// </summary>
    private const int CryptProtectLocalMachine = 0x4;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr, nint pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, nint ppszDataDescr, nint pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DataBlob pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint hMem);

    public static byte[] ProtectForMachine(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Transform(data, true);
    }

    public static byte[] UnprotectForMachine(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Transform(data, false);
    }

    private static byte[] Transform(byte[] data, bool protect)
    {
        DataBlob inBlob = new();
        DataBlob outBlob = new();
        inBlob.cbData = data.Length;
        inBlob.pbData = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, inBlob.pbData, data.Length);
            var flags = CryptProtectUiForbidden;
            if (protect)
                flags |= CryptProtectLocalMachine;
            var ok = protect
                ? CryptProtectData(ref inBlob, "Albetec Licensing Device Private Key", 0, 0, 0, flags, ref outBlob)
                : CryptUnprotectData(ref inBlob, 0, 0, 0, 0, flags, ref outBlob);
            // GetLastWin32Error returns the crypt32 error code only because the imports declare
            // SetLastError = true.
            if (!ok)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    protect ? "CryptProtectData fallo." : "CryptUnprotectData fallo.");

            // The output is copied into a managed array before the finally block frees the native
            // buffer.
            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            if (inBlob.pbData != 0)
            {
                // The unmanaged copy of the input is zeroed before it is freed, so the sensitive
                // bytes do not remain in released memory.
                for (var index = 0; index < data.Length; index++)
                    Marshal.WriteByte(inBlob.pbData, index, 0);
                Marshal.FreeHGlobal(inBlob.pbData);
            }

            // crypt32 allocates the output buffer, so it is released with LocalFree.
            if (outBlob.pbData != 0)
                LocalFree(outBlob.pbData);
        }
    }

    /// <summary>
    /// The field order (length, then pointer) must match the native DATA_BLOB layout for
    /// marshalling to work.
    /// </summary>
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }
}
