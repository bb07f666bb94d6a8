using System;

namespace MotionExporter.Core
{
    /// <summary>
    /// Compact binary encoder for vertex/normal/UV data.
    /// Uses bulk Buffer.BlockCopy instead of per-element BitConverter calls.
    /// </summary>
    public static class MeshEncoder
    {
        /// <summary>
        /// Encode float array using platform-native memory copy.
        /// </summary>
        public static byte[] EncodeFloatArray(float[] src)
        {
            // Null and empty input both give a zero-length array.
            if (src == null || src.Length == 0) return new byte[0];
            var dst = new byte[src.Length * sizeof(float)];
            // Bytes are copied in the platform's native byte order, with 4 bytes per element.
            Buffer.BlockCopy(src, 0, dst, 0, dst.Length);
            return dst;
        }

        /// <summary>Encode int array using platform-native memory copy.</summary>
        public static byte[] EncodeIntArray(int[] src)
        {
            if (src == null || src.Length == 0) return new byte[0];
            var dst = new byte[src.Length * sizeof(int)];
            Buffer.BlockCopy(src, 0, dst, 0, dst.Length);
            return dst;
        }

        /// <summary>
        /// Encode BoundingBox-like data (min xyz, max xyz) as 48-byte buffer.
        /// Layout: Min.x(8) Min.y(8) Min.z(8) Max.x(8) Max.y(8) Max.z(8)
        /// </summary>
        public static byte[] EncodeBox3d(
            double minX, double minY, double minZ,
            double maxX, double maxY, double maxZ)
        {
            // Six doubles at 8 bytes each make 48 bytes. BitConverter also uses the platform byte
            // order.
            var dst = new byte[48];
            Buffer.BlockCopy(BitConverter.GetBytes(minX), 0, dst, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(minY), 0, dst, 8, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(minZ), 0, dst, 16, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(maxX), 0, dst, 24, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(maxY), 0, dst, 32, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(maxZ), 0, dst, 40, 8);
            return dst;
        }
    }
}
