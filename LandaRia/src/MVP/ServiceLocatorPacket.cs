/*
 * Defines a fixed binary record for marshaling between raw bytes and named fields: a header, a
 * six-byte hardware address, then four address and port pairs separated by explicit padding bytes.
 */
using System.Runtime.InteropServices;

namespace LandaRia.MVP
{
    [StructLayout(LayoutKind.Sequential, Pack = 0)]
    public struct ServiceLocatorPacket
    {
        public uint unknown;
        public ushort id1;
        public ushort id2;

        /// <summary>
        /// ByValArray with SizeConst inlines exactly this many bytes, so arrays assigned here must
        /// have this length to marshal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] mac;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] pad;

        public uint client_addr;
        public ushort client_port;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] pad2;

        public uint guiserv_addr;
        public ushort guiserv_port;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] pad3;

        public uint mediaserv_addr;
        public ushort mediaserv_port;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] pad4;

        public uint serv_addr;
        public ushort serv_port;
    }
}
