// .NET Framework 4.8 only: the few runtime members that net48 lacks and the shared files call.
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GallaLor;

internal static class Net48Polyfills
{
    /// <summary>
    /// Adds static members to Convert and SHA256 so the shared files can call them unchanged on
    /// net48.
    /// </summary>
    extension(Convert)
    {
        // BitConverter yields "0A-FF" for { 0x0A, 0xFF }; dropping the dashes gives uppercase
        // "0AFF".
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] data)
        {
            using SHA256 sha = SHA256.Create();
            return sha.ComputeHash(data);
        }

        // Hashes from the stream's current position to its end.
        public static byte[] HashData(Stream stream)
        {
            using SHA256 sha = SHA256.Create();
            return sha.ComputeHash(stream);
        }
    }

    public static Task<int> ReadAsync(this Stream stream, Memory<byte> buffer)
    {
        MemoryMarshal.TryGetArray<byte>(buffer, out ArraySegment<byte> segment);
        return stream.ReadAsync(segment.Array!, segment.Offset, segment.Count);
    }
}
