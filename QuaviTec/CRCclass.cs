/*
 * Computes a 16-bit table-driven CRC over a byte array, a range of one, or the raw memory of a
 * pinned object, and an MD5 hash of a file's content. The constructor builds the 256-entry table
 * once from the polynomial and stores the start value. Every CRC method reuses both, so one
 * instance gives the same result for the same bytes whichever overload reads them.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace QuaviTec;

public class CRCclass
{
    public enum InitialCrcValue { Zeros, NonZero1 = 0xffff, NonZero2 = 0x1D0F }
    private const ushort poly = 4129;
    private ushort initialValue;
    private ushort[] table = new ushort[256];

    public CRCclass(InitialCrcValue initialValue)
    {
        this.initialValue = (ushort)initialValue;
        ushort temp, a;
        // Each entry is the CRC, started from zero, of the single byte i, worked bit by bit from
        // the top bit. For example, for i = 1 only the last of the 8 steps sees the top bit set,
        // so table[1] = 4129 (0x1021).
        for (int i = 0; i < table.Length; ++i)
        {
            temp = 0;
            a = (ushort)(i << 8);
            for (int j = 0; j < 8; ++j)
            {
                if (((temp ^ a) & 0x8000) != 0)
                {
                    temp = (ushort)((temp << 1) ^ poly);
                }
                else
                {
                    temp <<= 1;
                }
                a <<= 1;
            }
            table[i] = temp;
        }
    }

    unsafe public ushort ComputeChecksum_structures(object structura, int len)
    {
        var handle = GCHandle.Alloc(structura, GCHandleType.Pinned);
        IntPtr p = handle.AddrOfPinnedObject();

        ushort crc = this.initialValue;
        for (int i = 0; i < len; i++)
        {
            byte b = ((byte*)p)[i];
            // The high byte of crc XORed with the data byte picks the table entry, which is XORed
            // into crc shifted left by 8. With len 0 the start value is returned.
            crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ (0xff & b)]);
        }
        // The pin is released only after every byte has been read through the raw pointer.
        handle.Free();
        return crc;
    }

    public ushort ComputeChecksum(byte[] bytes, int len)
    {
        ushort crc = this.initialValue;
        for (int i = 0; i < len; i++)
        {
            crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ (0xff & bytes[i])]);
        }
        return crc;
    }

    public ushort ComputeChecksum(byte[] bytes, int len, int offset)
    {
        ushort crc = this.initialValue;
        // This reads bytes[offset] through bytes[offset+len-1] and gives the same result as the
        // two-argument overload run on that slice.
        for (int i = offset; i < offset + len; i++)
        {
            crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ (0xff & bytes[i])]);
        }
        return crc;
    }

    public byte[] ComputeChecksumBytes(byte[] bytes)
    {
        // The 2-byte result follows the platform byte order given by BitConverter.IsLittleEndian.
        return BitConverter.GetBytes(ComputeChecksum(bytes, bytes.Length));
    }

    public byte[] ComputeMD5Checksum(string FilePath)
    {
        using (System.IO.FileStream fs = System.IO.File.OpenRead(FilePath))
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] fileData = new byte[fs.Length];
            fs.Read(fileData, 0, (int)fs.Length);
            return md5.ComputeHash(fileData);
        }
    }
}
