/*
 * Reads digital input ports of a device as a list of on/off values. The constructor gets the
 * device handle from FENLERIODevice.GetInstance and throws if none comes back. AddChannel and
 * RemoveChannel edit the Channels list, and ReadSinglePoint reads each listed port in list order.
 * Each read reserves the listed ports on the device handle with this task as owner. It releases
 * them before it returns and before each error it throws after reserving.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLERIO
{
    public sealed class FENLERIODITask
    {
        /// <summary>
        /// Set once in the constructor; reads go through this handle's CardID and its reserve and
        /// release calls.
        /// </summary>
        FENLERIODevice _deviceHandle = null;

        /// <summary>
        /// The property is get-only, but callers can still edit the list. Its order decides which
        /// buffer slot each port fills in ReadSinglePoint.
        /// </summary>
        public List<DIChannel> Channels { get;}

        public FENLERIODITask(String hostNameOrAddress)
        {
            this._deviceHandle = FENLERIODevice.GetInstance(hostNameOrAddress);
            if (_deviceHandle == null)
            {
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查board number或硬件连接！");
            }

            this.Channels = new List<DIChannel>();
        }


        public void AddChannel(Int32[] portNum)
        {
            if (portNum != null && portNum.Length != 0)
            {
                // Ports outside 0 to 3 are rejected before anything is added, so a bad array
                // leaves Channels unchanged.
                if (portNum.Max() > MCM204Import.DIO_CH_3 || portNum.Min() < MCM204Import.DIO_CH_0)
                {
                    JYLog.Print(JYLogLevel.ERROR, "Error LineNumber, Min lineNum={0}, Max LineNum={1}", portNum.Min(), portNum.Max());
                    throw new JYDriverException(JYDriverExceptionPublic.LineNumError, "添加的位号索引不正确,索引范围应为0-3。");
                }
            }
            if (portNum == null || portNum.Length == 0)
            {
                for (int i = 0; i < portNum.Length; ++i)
                {
                    int p = portNum[i];
                    var index = this.Channels.FindIndex(t => t.PortNum == p);
                    if (index >= 0)
                    { //找到
                        this.Channels.RemoveAt(index);
                    }
                    this.Channels.Add(new DIChannel(p, new Int32[] { 0 }));
                }
            }
            else
            {
                // Ports already in Channels are skipped, so repeats within one call or across
                // calls add a port only once. For example, adding {1, 1, 2} to an empty list gives
                // ports 1 and 2. Each new channel gets BitNum {0}.
                for (int i = 0; i < portNum.Length; ++i)
                {
                    int p = portNum[i];
                    var index = this.Channels.FindIndex(t => t.PortNum == p);
                    if (index < 0)
                    { //没找到
                        DIChannel channel = new DIChannel(p, new Int32[] { 0 });
                        this.Channels.Add(channel);
                    }
                }
            }
        }

        public void RemoveChannel(Int32[] portNum)
        {
            // A null or empty array clears every channel; otherwise each listed port is removed if
            // present, and unknown ports are ignored.
            if (portNum == null || portNum.Length == 0)
            { //移除所有
                this.Channels.Clear();
            }
            else
            {
                for (int i = 0; i < portNum.Length; ++i)
                {
                    int p = portNum[i];
                    var index = this.Channels.FindIndex(t => t.PortNum == p);

                    if (index >= 0)
                    {
                        this.Channels.RemoveAt(index);
                    }
                }
            }
        }

        public void ReadSinglePoint(ref Boolean[] buf)
        {
            // An empty channel list throws IncorrectCallOrder before any port is reserved.
            if (Channels.Count <= 0)
            {
                JYLog.Print("当前没有添加DI通道");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "没有添加DI通道");
            }
            // The port numbers are gathered once, so the same set goes to the reserve call and to
            // every release call.
            var ports = new List<Int32>();
            foreach (DIChannel channel in this.Channels)
            {
                ports.Add(channel.PortNum);
            }
            // The ports are reserved before the buffer check, so a short buffer releases them
            // before it throws.
            this._deviceHandle.ReserveCfgDI(this, ports.ToArray());
            var i = 0;
            if (buf.Length < this.Channels.Count)
            { //缓冲区长度有问题
                JYLog.Print(JYLogLevel.ERROR, "User buffer error...port count={0}, user buffer length={1}", this.Channels.Count, buf.Length);
                this._deviceHandle.UnReserveDI(this, ports.ToArray());
                throw new JYDriverException(JYDriverExceptionPublic.DIBitLenError, "用户缓冲区不足,缓冲区的长度小于通道位号的长度。");
            }
            foreach (DIChannel channel in this.Channels)
            {
                var port = (UInt16)channel.PortNum;
                var out_data = (UInt32)0; //输出数据
                var res = MCM204Import.MCM_DI_ReadPort(_deviceHandle.CardID, port, ref out_data);
                if (res != 0)
                {
                    JYLog.Print("MCM_DI_ReadPort failed! Error code={0}", res);
                    // A failed native read releases the ports before it throws.
                    this._deviceHandle.UnReserveDI(this, ports.ToArray());
                    throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误({0})。", res);
                }
                // Only a raw port value of exactly 1 becomes true; 0 or any other value becomes
                // false. Slots follow Channels order, so with ports [2, 0] buf[0] holds port 2 and
                // buf[1] holds port 0. Slots past Channels.Count keep their old values.
                buf[i++] = out_data == 1;
            }
            this._deviceHandle.UnReserveDI(this, ports.ToArray());
        }
    }
}
