/*
 * Interop layouts for marshalling device information. USBDAQ_DEVICE packs two UInt16 fields into 4
 * bytes; McmDaqDevice holds three UInt16 IDs followed by three fixed-size strings.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLERIO
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct USBDAQ_DEVICE
    {
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 wModuleType;// ASAM多态DAQ设备类型
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 wCardID;//ASAM多态DAQ设备ID
    }

     
     [StructLayout(LayoutKind.Sequential,Pack=4)]
    internal struct McmDaqDevice
    {
        public UInt16 moduleType;
        public UInt16 deviceID;
        public UInt16 cardID;

        /// <summary>
        /// ByValTStr with SizeConst 32 keeps at most 31 characters, since one slot holds the
        /// terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String IP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String MAC;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String HostName;

    }
}
