/*
 * Represents one networked FENLERIO card inside the process. Callers get it through GetInstance,
 * which returns a cached instance matched by host name or IP, or else constructs one. The
 * constructor scans the network with ScanDevices, registers the matching card with the driver by
 * host name, and keeps the returned card ID. DI lines are claimed per owner object in DIOReserved
 * under a lock. The finalizer calls Release, which clears asynchronous AI first when AIReserved is
 * set and then releases the card.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FENLERIO
{
    public class FENLERIODevice
    {
        private ushort _cardnumber = 0;

        #region 常量定义
        internal const uint AIDoubleBufferBlockSize = 256;
        internal const uint AISingleBufferBlockSize = 512;
        internal const int MinSampleRateSingleChannel = 1000;

        #endregion

        #region 静态方法
        /// <summary>
        /// 扫描网络中的设备，如果找到则返回设备信息
        /// </summary>
        public static McmDeviceInfo[] ScanDevices()
        {
            ushort deviceCount = 0;
            // sizeMcmInfo is the unmanaged byte size of one device record. The buffer has room for
            // MAX_MCM_DEVICE records.
            int sizeMcmInfo = Marshal.SizeOf(typeof(McmDaqDevice));
            IntPtr bufferStart = Marshal.AllocHGlobal(sizeMcmInfo * MCM204Import.MAX_MCM_DEVICE);
            // infoBuffer walks forward through the records, while bufferStart keeps the original
            // address for FreeHGlobal.
            IntPtr infoBuffer = bufferStart;

            try
            {
                short errorCode = MCM204Import.MCM_Device_Scan(out deviceCount, infoBuffer);

                // A nonzero scan result throws here. The finally block still frees the unmanaged
                // buffer.
                DriverUtil.CheckApiResult("MCM_Device_Scan", errorCode);

                McmDeviceInfo[] arrayDevice = new McmDeviceInfo[deviceCount];
                for (int i = 0; i < deviceCount; i++)
                {
                    McmDaqDevice mcmInfo =(McmDaqDevice)Marshal.PtrToStructure(infoBuffer, typeof(McmDaqDevice));
                    // This steps to the next record. With three devices, the reads happen at
                    // offsets 0, sizeMcmInfo and 2 * sizeMcmInfo.
                    infoBuffer += sizeMcmInfo;

                    //装填数据到托管内存
                    arrayDevice[i] = new McmDeviceInfo() 
                    { 
                        ModuleType = "FENLERIO",
                        CardId=mcmInfo.cardID,
                        DeviceId = mcmInfo.deviceID,
                        HostName = mcmInfo.HostName, 
                        Ip = mcmInfo.IP, 
                        Mac = mcmInfo.MAC
                    };
                }

                return arrayDevice;
            }
            finally
            {
                Marshal.FreeHGlobal(bufferStart);
            }
        }
        #endregion

        #region 公共属性

        public McmDeviceInfo DeviceInfo { get; private set; }

        internal ushort CardType { get { return 204; } }

        /// <summary>
        /// card number
        /// </summary>
        internal ushort CardID { get { return (ushort)_cardID; } }

        internal bool AIReserved { get; set; }

        internal double BoardClkRate { get; } = 128000d;

        internal uint SEChannelCount { get; } = 4;

        internal double MaxSampleRateSingleChannel { get; } = 128000d;
        #endregion

        #region 数字量相关
        /// <summary>
        /// This checks every requested port before claiming any of them. A port that is free, or
        /// already held by the same obj, passes. Port numbers must fall in 0 to 3, the four slots
        /// of DIOReserved.
        /// </summary>
        internal void ReserveCfgDI(object obj, int[] dioPorts)
        {
            lock (DIOReserved)
            {
                foreach (int port in dioPorts)
                {
                    if (DIOReserved[port] != null && DIOReserved[port] != obj)
                    {
                        JYLog.Print("DI资源已被占用，DILineNumber={0}", port);

                        throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "DI硬件已经被占用。");
                    }
                }

                // Slots are written only after every port has passed the check, so a conflict on
                // one port leaves none of them reserved.
                foreach (int port in dioPorts)
                {
                    DIOReserved[port] = obj;
                }
            }
        }

        /// <summary>
        /// Every listed port must currently be held by obj, or the call throws and frees nothing. A
        /// slot that is already free also fails the check, unless obj is null.
        /// </summary>
        internal void UnReserveDI(object obj, int[] dioPorts)
        {
            lock (DIOReserved)
            {
                foreach (int port in dioPorts)
                {
                    if (DIOReserved[port] != obj)
                    {
                        JYLog.Print("DI资源已被占用，DILineNumber={0}", port);

                        throw new JYDriverException(JYDriverExceptionPublic.HardwareResourceReserved, "DI硬件被其他Task占用。");
                    }
                }

                foreach (int port in dioPorts)
                {
                    DIOReserved[port] = null;
                }
            }
        }

        #endregion

        #region 私有成员（方法+字段）
        /// <summary>
        /// 静态对象记录对象实例列表，该列表存储当前进程内创的FENLERIODevice实例，为防止重复打开和关闭硬件。
        /// </summary>
        private static List<FENLERIODevice> _listThisInst;
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static FENLERIODevice GetInstance(string hostNameOrAddress)
        {
            // Synchronized on the type, so calls from different threads neither race on the lazily
            // created list nor register the same card twice.
            if (_listThisInst == null)
            {
                _listThisInst = new List<FENLERIODevice>(10);
            }

            // The lookup compares against the DeviceInfo that the constructor stored. Passing
            // either the host name or the IP of a card already opened returns that same instance,
            // so the card is not registered twice.
            FENLERIODevice device = _listThisInst.FirstOrDefault(item => item.DeviceInfo.HostName.Equals(hostNameOrAddress)||item.DeviceInfo.Ip.Equals(hostNameOrAddress));
            if (device != null)
            {
                return device;
            }

            // If the constructor throws, nothing is added to the list, and the next call tries
            // again.
            var inst = new FENLERIODevice(hostNameOrAddress);

            _listThisInst.Add(inst);

            return inst;
        }

        /// <summary>
        /// 采集卡硬件对应的CardID
        /// </summary>
        short _cardID;       

        /// <summary>
        ///定义和声明对象之间的DI资源预约关系。
        /// </summary>
        internal object[] DIOReserved = new object[4];

        /// <summary>
        /// 设备驱动构造函数
        /// </summary>
        /// <param name="hostNameOrAddress">设备主机名或地址</param>
        private FENLERIODevice(string hostNameOrAddress)
        {
            // _cardID is marked invalid before anything can throw. If construction fails, the
            // finalizer's Release then sees no registered card and skips the driver calls.
            _cardID = -1;

            // ScanDevices itself throws if the driver scan fails. Otherwise the first device whose
            // host name or IP equals the argument is used.
            McmDeviceInfo deviceFound = ScanDevices().FirstOrDefault(item => item.HostName.Equals(hostNameOrAddress) || item.Ip.Equals(hostNameOrAddress));

            if (deviceFound == null)
            {
                JYLog.Print("硬件初始化失败，Address = {0}, 异常码={1}.", hostNameOrAddress, JYDriverExceptionPublic.InitializeFailed);
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, I18n.GetLabelValue("InitializeError"));
            }

            // Registration always uses the scanned host name, even when the caller passed an IP. A
            // negative return is the driver error code, and it becomes the exception code.
            short hardCardId = MCM204Import.MCM_Register_Card(deviceFound.HostName);
            if (hardCardId < 0)
            {
                JYLog.Print("硬件初始化失败，Address = {0}, 异常码={1}.", deviceFound.Ip, hardCardId);
                throw new JYDriverException(hardCardId,I18n.GetLabelValue("InitializeError"));
            }
            else
            {
                JYLog.Print("硬件初始化成功, hostname:{0}, Address:{1}", deviceFound.HostName, deviceFound.Ip);
            }

            _cardID = hardCardId;
            DeviceInfo = deviceFound;
            // This replaces the cardID reported by the scan with the ID returned by registration.
            DeviceInfo.CardId = (ushort)_cardID;

        }

        /// <summary>
        /// 对象释放方法，外部不能直接调用。
        /// 由析构函数调用释放以实现此目的。
        /// </summary>
        /// <returns>对象释放返回标识，无实际意义</returns>
        private int Release()
        {
            // The finalizer also runs on objects whose constructor threw. A negative ID means no
            // card was registered, so there is nothing to release.
            if (_cardID < 0)
            {
                //无效构造不允许释放
                return 0;
            }

            short result = -1;

            // While AI is reserved, asynchronous acquisition is cleared before the card is
            // released.
            if (AIReserved)
            {
                uint vals;

                result = MCM204Import.MCM_AI_AsyncClear((ushort)_cardID, out vals);
                if (result < 0)
                {
                    // Only logged: this runs in the finalizer, where a throw would end the process,
                    // and the card is still released below.
                    JYLog.Print(JYLogLevel.ERROR, "UD_AI_AsyncClear Failed! Error Code:{0}", result);
                }
            }

            result = MCM204Import.MCM_Release_Card((ushort)_cardID);

            // Resetting the ID makes a repeated call return early.
            _cardID = -1;

            JYLog.Print("Release Card, ret = {0}", result);

            return 0;
        }

        /// <summary>
        /// 析构函数实现对象释放。
        /// </summary>
        ~FENLERIODevice()
        {
            // This runs only when the garbage collector finalizes the instance. While the static
            // instance list holds a reference, that does not happen.
            Release();
        }
        #endregion

    }
}
