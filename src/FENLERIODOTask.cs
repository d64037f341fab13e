/*
 * Writes on/off values to the digital output ports of a device. The constructor gets the device
 * handle from FENLERIODevice.GetInstance and throws if none comes back. AddChannel and
 * RemoveChannel edit the Channels list, and WriteSinglePoint writes one buffer element to each
 * listed port in list order. The ports are reserved on the device handle with this task as owner
 * around the writes. They are released before the method returns and before each error it throws
 * after reserving.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLERIO
{
    public sealed class FENLERIODOTask
    {
        /// <summary>
        /// Set once in the constructor; writes use its CardID and its reserve and release calls.
        /// </summary>
        FENLERIODevice _deviceHandle = null;

        /// <summary>
        /// Its order decides which buffer element each port receives in WriteSinglePoint.
        /// </summary>
        public List<DOChannel> Channels { get; }

        public FENLERIODOTask(String hostNameOrAddress)
        {
            this._deviceHandle = FENLERIODevice.GetInstance(hostNameOrAddress);
            if (_deviceHandle == null)
            {
                throw new JYDriverException(JYDriverExceptionPublic.InitializeFailed, "初始化失败，请检查board number或硬件连接！");
            }

            this.Channels = new List<DOChannel>();
        }

        public void AddChannel(Int32[] portNum)
        {
            if (portNum != null && portNum.Length > 0)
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
                    this.Channels.Add(new DOChannel(p, new Int32[] { 0 }));
                }
            }
            else
            {
                // A port already in Channels is not added again, so adding {3} twice leaves one
                // channel for port 3. New channels get BitNum {0}.
                for (int i = 0; i < portNum.Length; ++i)
                {
                    int p = portNum[i];
                    var index = this.Channels.FindIndex(t => t.PortNum == p);
                    if (index < 0)
                    { //没找到
                        DOChannel channel = new DOChannel(p, new Int32[] { 0 });
                        this.Channels.Add(channel);
                    }
                }
            }
        }

        public void RemoveChannel(Int32[] portNum)
        {
            // A null or empty array clears all channels; listed ports that are not in Channels are
            // ignored.
            if (portNum == null || portNum.Length == 0)
            { //移除所有
                Channels.Clear();
            }
            else
            {
                for (int i = 0; i < portNum.Length; ++i)
                {
                    int p = portNum[i];
                    var index = Channels.FindIndex(t => t.PortNum == p);

                    if (index >= 0)
                    {
                        Channels.RemoveAt(index);
                    }
                }
            }
        }

        public void WriteSinglePoint(Boolean[] buf)
        {
            // An empty channel list throws IncorrectCallOrder before any port is reserved.
            if (Channels.Count <= 0)
            {
                JYLog.Print("当前没有添加DO通道");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "没有添加DO通道");
            }
            // The ports are collected once, so the same set goes to the reserve call and to every
            // release call.
            var ports = new List<Int32>();
            foreach (DOChannel channel in this.Channels)
            {
                ports.Add(channel.PortNum);
            }
            // Reservation goes through the DI reserve call with this task as owner, and happens
            // before the buffer length check, so a short buffer releases it before it throws.
            this._deviceHandle.ReserveCfgDI(this, ports.ToArray());
            // Steps through buf in step with Channels; elements after Channels.Count are never
            // read.
            var i = 0;
            if (buf.Length < this.Channels.Count)
            { //缓冲区长度有问题
                JYLog.Print(JYLogLevel.ERROR, "User buffer error...port count={0}, user buffer length={1}", this.Channels.Count, buf.Length);
                this._deviceHandle.UnReserveDI(this, ports.ToArray());
                throw new JYDriverException(JYDriverExceptionPublic.DIBitLenError, "用户缓冲区不足,缓冲区的长度小于通道位号的长度。");
            }
            foreach (DOChannel channel in this.Channels)
            {
                var port = (UInt16)channel.PortNum;
                // true is sent as 1 and false as 0. With Channels ports [1, 3] and buf {true,
                // false}, port 1 gets 1 and port 3 gets 0.
                var out_data = (UInt32)(buf[i++]?1:0); //写入数据
                var res = MCM204Import.MCM_DO_WritePort(_deviceHandle.CardID, port, out_data);
                if (res != 0)
                {
                    JYLog.Print("MCM_DO_WritePort failed! Error code={0}", res);
                    // A failed write releases the ports before it throws; earlier ports keep their
                    // new values.
                    _deviceHandle.UnReserveDI(this, ports.ToArray());
                    throw new JYDriverException(JYDriverExceptionPublic.InterError, "内部错误({0})。", res);
                }
            }
            // On the normal path the ports are released after every channel has been written.
            _deviceHandle.UnReserveDI(this, ports.ToArray());
        }
    }
}
