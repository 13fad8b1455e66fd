/*
 * Reads a byte array as 8-bit and 4-bit values; index and byteAligned are shared by both readers,
 * so an odd number of nibble reads leaves later byte reads straddling byte boundaries.
 */
using System;

namespace LandaRia.Subtitles
{
    public class BitBuffer
    {
        private byte[] data;
        private int nibble_offset;
        /// <summary>
        /// Position of the byte being read; when unaligned, its high nibble has already been
        /// consumed.
        /// </summary>
        private int index;

        private Boolean byteAligned = true;

        public BitBuffer(byte[] data)
        {
            this.data = data;

            nibble_offset = 0;
            
            byteAligned = true;
        }

        public Boolean IsByteAligned()
        {
            return byteAligned;
        }

        public Boolean HasMoreData()
        {
            if ((data.Length) > (index + 1))
            {
                return true;
            }

            return false;
        }

        public int GetByte()
        {
            int result = 0;

            if (byteAligned == true)
            {
                result = (data[index++]);
            }
            else
            {
                // Joins the current byte's low nibble with the next byte's high nibble, so bytes
                // 0xAB 0xCD give 0xBC; a byte must follow index.
                result = (((data[index] & 0x0F) << 4) | ((data[index + 1] & 0xF0) >> 4)) ;                
                
                    index++;
            }

            return result;
        }

        public int GetNibble()
        {
            int nibble = 0;

            if (byteAligned == true)
            {
                nibble = ( data[index] & 0xF0 ) >> 4;

                byteAligned = false;

            }
            else
            {
                nibble = data[index] & 0x0F;

                index++;

                byteAligned = true;
            }

            return nibble;
        }
    }
}
