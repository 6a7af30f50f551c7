using System;
using System.Collections.Generic;
using System.Linq;

namespace CommunityInstaller
{
    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320 and 0xFFFFFFFF as both initial and final XOR
    /// value, as used by zip. "123456789" gives 0xCBF43926.
    /// </summary>
    public class Crc32
    {
        #region Locals

        /// <summary>
        /// 256 entries, one per byte value. Entry i is i after eight shift-and-XOR rounds.
        /// </summary>
        private readonly uint[] _checksumTable;

        #endregion


        /// <summary>
        /// Initialize checksum table... Used for calculating the crc checksum for each file
        /// </summary>
        public Crc32()
        {
            // magic numbers to generate crc lookup table
            _checksumTable = Enumerable.Range(0, 0x100).Select(i =>
            Enumerable.Range(0, 8).Aggregate((uint)i, (crc, n) =>
            (crc & 1) == 1 ? 0xEDB88320 ^ (crc >> 1) : (crc >> 1))).ToArray();
        }

        /// <summary>
        /// Gets the CRC32 checksum value from the stream's bytes provided...
        /// </summary>
        /// <typeparam name="T">Type within the IEnumerable object.</typeparam>
        /// <param name="byteStream">The byte stream.</param>
        public uint Get<T>(IEnumerable<T> byteStream)
        {
            try
            {
                // Each element goes through Convert.ToByte, so T can be byte, int, char and so on.
                // Values outside 0-255 throw OverflowException and non-numeric strings throw
                // FormatException, and all of these are rewrapped below.
                var crc32 = ~byteStream.Aggregate(0xFFFFFFFF, (checksumRegister, currentByte) => _checksumTable[(checksumRegister &
                0xFF) ^ Convert.ToByte(currentByte)] ^ (checksumRegister >> 8));
                // Empty input yields 0, the complement of the initial 0xFFFFFFFF.
                return crc32;
            }
            catch (FormatException ex)
            {
                throw new Exception("Could not read the stream out as bytes.", ex);
            }
            catch (InvalidCastException ex)
            {
                throw new Exception("Could not read the stream out as bytes.", ex);
            }
            catch (OverflowException ex)
            {
                throw new Exception("Could not read the stream out as bytes.", ex);
            }

        }
    }
}
