/*
 * Calls the Windows data protection functions in crypt32 to encrypt and decrypt byte arrays with
 * caller-supplied entropy, and writes protected bytes to disk. Protect and Unprotect both go
 * through Transform, which pins the arrays, points native blobs at them and copies the natively
 * allocated output into a new managed array.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ObmeLio.Core;

[SupportedOSPlatform("windows")]
public static class Dpapi
{
    /// <summary>
    /// Passed as the flags argument, so the native call fails instead of showing a prompt.
    /// </summary>
    const int UiForbidden = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptUnprotectData(ref Blob input, IntPtr description, ref Blob entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr memory);

    public static byte[] Protect(byte[] data, byte[] entropy) => Transform(data, entropy, true);
    public static byte[] Unprotect(byte[] data, byte[] entropy) => Transform(data, entropy, false);

    public static void WriteProtected(string path, byte[] plain, byte[] entropy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // Writing a sibling temporary file and then moving it over the target leaves any existing
        // file at path untouched if the write throws.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, Protect(plain, entropy));
        File.Move(temporary, path, overwrite: true);
    }

    static byte[] Transform(byte[] data, byte[] entropyBytes, bool protect)
    {
        // Pinning keeps the addresses stored in the blobs valid while native code reads them.
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entropyHandle = GCHandle.Alloc(entropyBytes, GCHandleType.Pinned);
        var output = new Blob();
        try
        {
            var input = new Blob { Size = data.Length, Data = dataHandle.AddrOfPinnedObject() };
            var entropy = new Blob { Size = entropyBytes.Length, Data = entropyHandle.AddrOfPinnedObject() };
            var ok = protect
                ? CryptProtectData(ref input, "Calrotro", ref entropy, nint.Zero, nint.Zero, UiForbidden, ref output)
                : CryptUnprotectData(ref input, nint.Zero, ref entropy, nint.Zero, nint.Zero, UiForbidden, ref output);
            if (!ok) throw new InvalidDataException("Protection failed.");

            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            // The output buffer comes from the native call and needs LocalFree; the check skips a
            // call that failed before allocating.
            if (output.Data != nint.Zero) LocalFree(output.Data);
            dataHandle.Free();
            entropyHandle.Free();
        }
    }
}
