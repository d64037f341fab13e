/*
 * Runs analog-input acquisition on a device reached through FENLERIODevice. Callers add channels
 * and set rate, mode and trigger; Start then programs the card through MCM204Import, allocates an
 * aligned read buffer and launches a worker thread. That thread polls the card, copies each ready
 * block of interleaved raw ints into the shared circular buffer _localBuffer, and wakes the
 * waiters queued in EventQueue. In Finite and Continuous modes, ReadRawData drains that buffer
 * under _waitLock and the ReadData overloads scale the ints to volts; in Record mode a second
 * thread writes full blocks to a file and feeds a preview buffer that GetRecordPreviewData reads.
 * Stop may be called by the user, or by either thread on its own through BeginInvoke; it ends the
 * threads and frees the buffers, while thread errors kept in _threadException are rethrown on the
 * caller's next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace FENLERIO
{
    /// <summary>
    /// 实现AI功能的相关功能。
    /// </summary>
    public sealed class FENLERIOAITask
    {
        /// <summary>
        /// Shared device object from FENLERIODevice.GetInstance. It supplies CardID, the channel
        /// count and the rate limits, and holds the AIReserved flag and DI reservations that Start
        /// and Stop set and clear.
        /// </summary>
        private readonly FENLERIODevice _devHandle;
        /// <summary>
        /// 缓冲区的设置长度以秒为单位。
        /// </summary>
        private const double _doubleBufferLengthInSecond = 0.1;
        // 原始数据类型的大小。
        private const int RawTypeSize = 4;

        /// <summary>
        /// 初始化FENLERIO AITask实例。
        /// </summary>
        /// <param name="hostNameOrAddress">设备名称如MCM6204@10.123.124.126：8000。</param>
        public FENLERIOAITask(string hostNameOrAddress)
        {
            // Assigned first because the SampleRate setter below checks the value against this
            // device's rate limits.
            this._devHandle = FENLERIODevice.GetInstance(hostNameOrAddress);
            Channels = new List<AIChannel>();
            SamplesToAcquire = 1024;
            // The setter passes 1000 through GetSampleRate, so the stored rate becomes the
            // supported step at or above it, and _bufLenInSamples becomes twenty seconds of
            // samples per channel.
            SampleRate = 1000.0;
            Mode = AIMode.Finite;
            ClockEdge = AIClockEdge.Rising;
            Trigger = new AITrigger(AITriggerType.Immediate);
            // Cleared and reused, or replaced, in ConfigContAcq on each Start; before the first
            // Start this instance only serves AvailableSamples.
            _localBuffer = new CircularBufferEx<int>();
            // The condition reads the field directly; WaitUntilDone is woken when the TaskDone
            // setter calls Set on this event.
            this._waitUntilDoneEvent = new WaitEvent(() => this._taskDone);
            this.EventQueue = new Queue<WaitEvent>(8);
            this._bufferLenSetByUser = false;
            _threadException = new JYDriverThreadExceptionManager();
        }

        /// <summary>
        /// Runs on the finalizer thread: a task still marked started is stopped, so AIReserved and
        /// any trigger DI reservation are released and the card is cleared.
        /// </summary>
        ~FENLERIOAITask()
        {
            if (this._aiStarted)
            {
                Stop();
            }
        }

        /// <summary>
        /// 获取录制数据的过程中的录制信息。
        /// </summary>
        public AIRecord Record { get; } = new AIRecord();

        #region private field

        /// <summary>
        /// Collects exceptions from the worker threads. Most public methods call
        /// ReportThreadExceptions first, so a worker failure surfaces on the caller's next call.
        /// Start clears it.
        /// </summary>
        private JYDriverThreadExceptionManager _threadException;
        private bool _taskDone;
        private WaitEvent _waitUntilDoneEvent;
        /// <summary>
        /// Rate actually programmed into the card, as returned by GetSampleRate. It also sizes the
        /// buffers and turns written sample counts into recorded seconds.
        /// </summary>
        private double _adjustedSampleRate;

        /// <summary>
        /// Only the change to true signals _waitUntilDoneEvent. Setting the same value again does
        /// nothing, and setting false, as Start does, only changes the field.
        /// </summary>
        private bool TaskDone
        {
            get { return this._taskDone; }
            set
            {
                if (this._taskDone == value)
                {
                    return;
                }

                this._taskDone = value;
                if (this._taskDone)
                {
                    this._waitUntilDoneEvent.Set();
                }
            }
        }

        /// <summary>
        /// Serializes the readers: ReadRawData and GetRecordPreviewData each hold it while waiting
        /// and dequeuing, so two reads never interleave their takes from the shared buffers.
        /// </summary>
        object _waitLock = new object();

        // 缓冲区设置长度
        private int _bufLenInSamples;
        // AI 任务状态
        private bool _aiStarted;
        // AI 相关线程
        private Thread _thdAcquireData;
        /// <summary>
        /// Created in Start only in Record mode, and Stop joins it only in that mode.
        /// </summary>
        private Thread _thdWriteDataFile;
        /// <summary>
        /// True when the card runs in double-buffer mode, where the worker takes one half at a
        /// time. False for a one-shot finite transfer, read in full once the card stops. Chosen in
        /// ConfigContAcq and read by FetchBuffer.
        /// </summary>
        private bool _enableAIDbfMode;

        // The buffer memory.
        private uint _AIDoubleBuffSize;
        /// <summary>
        /// Pointer into _AIReadbuffer, rounded up to a 16-byte boundary; the card and FetchBuffer
        /// use it, while only _AIReadbuffer is freed.
        /// </summary>
        private IntPtr _AIReadbuffer_alignment;
        /// <summary>
        /// Raw unmanaged allocation made by ConfigContAcq and freed by ReleaseBuffer.
        /// </summary>
        private IntPtr _AIReadbuffer;
        /// <summary>
        /// Frames fetched since Start; the worker compares it with SamplesToAcquire to end a finite
        /// task.
        /// </summary>
        private int _samplesFetchedPerChannel;
        /// <summary>
        /// Set by EnQueueElems when a block is dropped and cleared only by Start, so after an
        /// overflow every later read throws BufferOverflow after it has taken its data.
        /// </summary>
        private bool _isOverflow;

        /// <summary>
        /// 设备的记录预览缓冲区。
        /// </summary>
        private CircularBufferEx<int> _localPreviewBuffer;
        /// <summary>
        /// 用路预览远程的数据时候使用的线程互斥。
        /// </summary>
        private Mutex _previewBufferLock;
        /// <summary>
        /// Raw staging array for GetRecordPreviewData. Start sizes its rows from the preview
        /// buffer's size, so any take from that buffer fits.
        /// </summary>
        private int[,] _previewDataConvertBuffer;
        /// <summary>
        /// Seconds written to the file, computed as ints written ÷ channel count ÷ adjusted rate;
        /// GetRecordStatus returns it.
        /// </summary>
        private double _recordedLength;
        /// <summary>
        /// Set by the writer thread only after it has drained the remaining data, and cleared in
        /// Start.
        /// </summary>
        private bool _recordDone;
        /// <summary>
        /// Ints per file write, counting all channels together; a power of two computed in Start.
        /// </summary>
        private int _recordBlockSize;
        /// <summary>
        /// Ints the writer has taken in full blocks; reset in Start.
        /// </summary>
        private long _recordCount;

        private int _finiteRetriggerFetchSamples;

        /// <summary>
        /// True once BufLenInSamples is set. From then on SampleRate and ConfigContAcq keep the
        /// user's length, and ConfigContAcq checks that it covers at least half a second in
        /// double-buffer modes.
        /// </summary>
        private bool _bufferLenSetByUser;
        #endregion
        /// <summary>
        /// 获取本地软数据队列可用的数据长度。
        /// </summary>
        public int AvailableSamples
        {
            // Counts whole frames: elements divided by channels, rounded down, so 10 ints over 4
            // channels give 2.
            get { return this._localBuffer.NumOfElement / Channels.Count; }
        }

        /// <summary>
        /// 数据同步状态信息队列，在网络延时远远大于任务周期的情况下，可能需要进行批量解除等待，主要是用于事件激活信息的缓冲，防止多次激活事件之间的信息丢失。
        /// </summary>
        private Queue<WaitEvent> EventQueue { get; }

        #region public properties

        /// <summary>
        /// The order of this list is the column order of every raw and scaled buffer, and the order
        /// used by GetChannelArray and GetRangeArray.
        /// </summary>
        public List<AIChannel> Channels { get; }

        /// <summary>
        /// Finite and Continuous data are read through ReadData and ReadRawData; Record data go to
        /// the file and to GetRecordPreviewData.
        /// </summary>
        public AIMode Mode { get; set; }

        /// <summary>
        /// 采样率以Hz为单位。
        /// </summary>
        public double SampleRate
        {
            get { return this._adjustedSampleRate; }
            set
            {
                // Refused while running, because the card was armed with the old rate and the
                // buffers were sized from it.
                CheckIfAiNotStart();
                // 设置的采样率与当前调整的采样率之差，小于1，则认为值没有变化；返回，不做任何设置操作。
                if (Math.Abs(value - this._adjustedSampleRate) < 1)
                {
                    // The new value is compared with the adjusted rate, not the requested one.
                    // With 2000 stored, setting 1999.5 is ignored. Setting 1500 passes through
                    // GetSampleRate and also ends at 2000, unless the device minimum is higher.
                    return;
                }

                // 计算新的调整后的采样率
                this._adjustedSampleRate = GetSampleRate(value);

                // 因为是硬件双缓存，所以buflen是之前设置的，_dataCount一直在++（每100ms++一次）大于该值；然后
                // 本函数设置一个新的采样率则_sample变化；若该值还是以前的数值则会出现错误
                // A length set by the user is kept; ConfigContAcq checks it against the new rate.
                if (!this._bufferLenSetByUser)
                    this._bufLenInSamples = (int)(this._adjustedSampleRate * 20);
             
            }
        }

        /// <summary>
        /// 设置采样点数。
        /// </summary>
        public int SamplesToAcquire { get; set; }

        /// <summary>
        /// 设置缓冲区长度。
        /// </summary>
        public int BufLenInSamples
        {
            // Per-channel limit on what _localBuffer may hold: EnQueueElems compares the element
            // count against this value times the channel count, and ConfigContAcq sizes the buffer
            // from it.
            get { return this._bufLenInSamples; }
            set
            {
                // The store is atomic, and there is no start check. A change made while running
                // moves the limit EnQueueElems uses at once, but not the capacity _localBuffer was
                // built with.
                Interlocked.Exchange(ref this._bufLenInSamples, value);
                this._bufferLenSetByUser = true;
            }
        }

        /// <summary>
        /// 设置时钟参考边缘，默认为上升沿。
        /// </summary>
        public AIClockEdge ClockEdge { get; set; }

        /// <summary>
        /// 设置触发信号。
        /// </summary>
        public AITrigger Trigger { get; set; }

        #endregion
        #region Public methods

        /// <summary>
        /// 增加AI通道。
        /// </summary>
        /// <param name="chnId">AI通道号，取值范围，0～3；没有设置该参数，或者设置为-1；将会使所有AI通道被设置，短时间采集时，默认采集范围是-10V~+10V。。</param>
        /// <param name="rangeLow">测量范围。</param>
        /// <param name="rangeHigh">测量范围。</param>
        /// <param name="coupling">耦合方式，默认为DC耦合。</param>
        /// <param name="enableIEPE"><b>T\V03</b> IEPE 开启；<b>V02</b> 保留，忽略，禁止设置为true。</param>
        /// <exception cref="JYDriverException">[ErrorParam] 参数错误；[IncorrectCallOrder] 存在顺序使用错误。</exception>
        public void AddChannel(int chnId, double rangeLow, double rangeHigh, Coupling coupling = Coupling.DC,
            bool enableIEPE = false)
        {
            // The range is snapped by GetValidRange before the channel is built, so each stored
            // range is ±1.25 V or ±10 V.
            CheckIfAiNotStart();
            GetValidRange(ref rangeLow, ref rangeHigh);
            // Any negative ID, not only -1, clears the list and adds every single-ended channel
            // with the same settings.
            if (chnId < 0)
            {
                Channels.Clear();
                for (int i = 0; i < _devHandle.SEChannelCount; i++)
                {
                    AIChannel channel = new AIChannel(i, rangeLow, rangeHigh, coupling, enableIEPE);
                    Channels.Add(channel);
                }
            }

            else
            {
                // Rejects IDs at or above the channel count and IDs already in Channels.
                CheckChannelId(chnId);
                AIChannel channel = new AIChannel(chnId, rangeLow, rangeHigh, coupling, enableIEPE);
                Channels.Add(channel);
            }
        }

        /// <summary>
        /// 添加AI通道。
        /// </summary>
        /// <param name="chnsId">通道号为数组，指示需要设置的所有通道。</param>
        /// <param name="rangeLow">测量范围。</param>
        /// <param name="rangeHigh">测量范围。</param>
        /// <param name="coupling">耦合方式，默认为DC耦合。</param>
        /// <param name="enableIEPE"><b>T\V03</b> IEPE 开启；<b>V02</b> 保留，忽略，禁止设置为true。</param>
        /// <exception cref="JYDriverException">[ErrorParam] 参数错误。</exception>
        public void AddChannel(int[] chnsId, double rangeLow, double rangeHigh, Coupling coupling = Coupling.DC,
            bool enableIEPE = false)
        {
            CheckIfAiNotStart();
            GetValidRange(ref rangeLow, ref rangeHigh);
            // IDs are checked one by one, so a bad or duplicate ID throws after the earlier IDs in
            // the array have been added.
            foreach (var chnId in chnsId)
            {
                CheckChannelId(chnId);
                AIChannel channel = new AIChannel(chnId, rangeLow, rangeHigh, coupling, enableIEPE);
                Channels.Add(channel);
            }
        }

        /// <summary>
        /// 添加AI通道。
        /// </summary>
        /// <param name="chnsId">通道号为数组，指示需要设置的所有通道。</param>
        /// <param name="rangeLow">测量范围。</param>
        /// <param name="rangeHigh">测量范围。</param>
        /// <param name="coupling">耦合方式，默认为DC耦合。</param>
        /// <param name="enableIEPE"><b>T\V03</b> IEPE 开启；<b>V02</b> 保留，忽略，禁止设置为true。</param>
        /// <exception cref="JYDriverException">[ErrorParam] 参数错误。</exception>
        public void AddChannel(int[] chnsId, double[] rangeLow, double[] rangeHigh, Coupling coupling = Coupling.DC,
            bool enableIEPE = false)
        {
            CheckIfAiNotStart();
            for (int i = 0; i < chnsId.Length; i++)
            {
                // The ranges are passed by ref, so the caller's rangeLow and rangeHigh arrays are
                // overwritten with the snapped values.
                GetValidRange(ref rangeLow[i], ref rangeHigh[i]);

                CheckChannelId(chnsId[i]);
                AIChannel channel = new AIChannel(chnsId[i], rangeLow[i], rangeHigh[i], coupling, enableIEPE);
                Channels.Add(channel);
            }
        }

        /// <summary>
        /// Negative IDs pass this check; only the upper bound and duplicates are tested.
        /// </summary>
        private void CheckChannelId(int chnId)
        {
            if (chnId >= _devHandle.SEChannelCount)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam,
                   I18n.GetLabelValue("InvalidChannelId", (_devHandle.SEChannelCount - 1) +""));
            }
            if (Channels.Exists((item) => item.ChannelID == chnId))
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam,
                   I18n.GetLabelValue("ChannelDuplicate",chnId+""));
                
            }
        }

        /// <summary>
        /// 检查是否已经启动了采集，如果启动了，则抛出异常。
        /// </summary>
        private void CheckIfAiNotStart()
        {
            if (this._aiStarted)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, I18n.GetLabelValue("CannotOperateWhenStart"));
            }
        }

        /// <summary>
        /// 取消与AI任务相关的所有任务通道设置。
        /// </summary>
        public void RemoveChannel(int chnId)
        {
            CheckIfAiNotStart();
            // -1 clears every channel; any other ID must be present in Channels, or ErrorParam is
            // thrown.
            if (chnId == -1)
            {
                JYLog.Print(JYLogLevel.DEBUG, "Clear All AI Channels!");
                Channels.Clear();
                return;
            }

            int index = Channels.FindIndex(t => t.ChannelID == chnId);
            if (index >= 0)
            {
                Channels.RemoveAt(index);
                return;
            }

            throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "输入通道号范围不正确。");
        }

        /// <summary>
        /// 读取非缩放数据至用户分配的缓冲区。
        /// </summary>
        /// <param name="buf">AI数据读取缓冲区。</param>
        /// <param name="samplesPerChannel">该参数与采集方式有关。连续采集方式；按指定samplesPerChannel点数读取的缩放数据。单点采集方式；按指定samplesPerChannel点数读取的缩放数据，该参数不能大于使用AddChannel()时指定的samplesToAcquire参数。</param>
        /// <param name="timeout">超时时间，-1为永久等待，单位毫秒，超时返回0。</param>
        public unsafe void ReadData(IntPtr buf, int samplesPerChannel, int timeout)
        {
            // buf must hold samplesPerChannel × channel count doubles, laid out frame by frame:
            // channel i of sample j sits at j × count + i, as the pointer overload of ScaleRawData
            // writes them.
            _threadException.ReportThreadExceptions();

            if (Channels.Count <= 0)
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "通道数要大于0。");

            // Temporary raw block of samplesPerChannel × channel count ints, freed in finally even
            // when the read throws.
            IntPtr pTmp = Marshal.AllocHGlobal(samplesPerChannel * Channels.Count * RawTypeSize);
            try
            {
                // Zeroed, as the arrays of the other overloads are, so the rows that a read ending
                // with the task leaves unfilled scale to 0 instead of whatever the block held.
                Marshal.Copy(new int[samplesPerChannel * Channels.Count], 0, pTmp, samplesPerChannel * Channels.Count);
                this.ReadRawData(pTmp, samplesPerChannel, timeout);
                // All requested rows are scaled, including any left zero by a short read, which
                // come out as 0 V.
                ScaleRawData(pTmp, buf, samplesPerChannel);
            }
            finally
            {
                Marshal.FreeHGlobal(pTmp);
            }
        }

        /// <summary>
        /// 读取缩放数据至用户分配的缓冲区。
        /// </summary>
        /// <param name="buf">AI数据读取缓冲区。</param>
        /// <param name="samplesPerChannel">该参数与采集方式有关。连续采集方式；每通道按指定samplesPerChannel点数读取的缩放数据。单点采集方式；每通道按指定samplesPerChannel点数读取的缩放数据，该参数不能大于使用AddChannel()时指定的samplesToAcquire参数。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        /// <exception cref="JYDriverException"><c>[ErrorParam]</c>样点数要大于0。</exception>
        /// <exception cref="JYDriverException"><c>[UserBufferError]</c> 用户缓冲区不足。</exception>
        public void ReadData(ref double[,] buf, int samplesPerChannel, int timeout)
        {
            _threadException.ReportThreadExceptions();
            // Only the total element count is compared with samplesPerChannel × channels.
            if (buf.Length < samplesPerChannel*Channels.Count)
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "用户缓冲区不足。");

            // Temporary raw array with one row per sample and one column per channel, the layout
            // _localBuffer dequeues into.
            int[,] dataToRead = new int[samplesPerChannel, this.Channels.Count];

            ReadRawData(ref dataToRead, samplesPerChannel, timeout);
        
                // Rows that a short read leaves unfilled are still zero in the temporary array and
                // scale to 0 V.
                ScaleRawData(dataToRead, buf, samplesPerChannel, GetRangeArray());

            dataToRead = null;
            GC.Collect();
        }

        /// <summary>
        /// 读取缩放数据至用户分配的缓冲区；采样模式为：连续采集时，samplesPerChannel参数为每信道读取的采样点数，可以大于AvailableSamples；
        /// 如果小于AvailableSamples则读取samplesPerChannel个缩放后的完好数据，如果大于AvailableSamples则读取AvailableSamples个缩放后的额定数据。
        /// 采样模式为：单点采集时，samplesPerChannel参数为每通道读取的采样点数，不能大于设置的最大采样点数，否则报错。
        /// </summary>
        /// <param name="buf">AI数据读取缓冲区。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public void ReadData(ref double[,] buf,int timeout=-1)
        {
            _threadException.ReportThreadExceptions();
            // In Finite mode the row count may not exceed SamplesToAcquire; Continuous accepts any
            // size, and Record always throws here.
            if (Mode == AIMode.Continuous || (Mode == AIMode.Finite && buf.GetLength(0) <= SamplesToAcquire))
            {
                ReadData(ref buf,buf.GetLength(0), timeout);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采集方式为单点时不能调用ReadData（）。");
            }
        }

        /// <summary>
        /// 读取缩放数据至用户分配的缓冲区；采样模式为：连续采集时，samplesPerChannel参数为每信道读取的采样点数，可以大于AvailableSamples；
        /// 如果小于AvailableSamples则读取samplesPerChannel个缩放后的完好数据，如果大于AvailableSamples则读取AvailableSamples个缩放后的额定数据。
        /// 采样模式为：单点采集时，samplesPerChannel参数为每通道读取的采样点数，不能大于设置的最大采样点数，否则报错。
        /// </summary>
        /// <param name="buf">AI数据读取缓冲区。</param>
        /// <param name="samplesPerChannel">每信道采集的采样点数，且该参数与采集方式有关。连续采集方式；每信道按指定samplesPerChannel点数读取的数据。单点采集方式；每信道按指定samplesPerChannel点数读取的数据，该参数不能大于使用AddChannel()时指定的samplesToAcquire参数。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        /// <exception cref="JYDriverException"><c>[UserBufferError]</c>用户缓冲区不足。</exception>
        public void ReadData(ref double[] buf, int samplesPerChannel, int timeout)
        {
            _threadException.ReportThreadExceptions();
            // The output is interleaved: sample j of channel i goes to buf[j × channels + i].
            if (buf.Length < samplesPerChannel*Channels.Count)
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "用户缓冲区不足。");

            int[,] dataToRead = new int[samplesPerChannel, this.Channels.Count];

            ReadRawData(ref dataToRead, samplesPerChannel, timeout);

            ScaleRawData(dataToRead, buf, samplesPerChannel , GetRangeArray());

            dataToRead = null;
            GC.Collect();
        }

        /// <summary>
        /// 读取缩放数据至用户分配的缓冲区；采样模式为：连续采集时，samplesPerChannel参数为每信道读取的采样点数，可以大于AvailableSamples；
        /// 如果小于AvailableSamples则读取samplesPerChannel个缩放后的完好数据，如果大于AvailableSamples则读取AvailableSamples个缩放后的额定数据。
        /// 采样模式为：单点采集时，samplesPerChannel参数为每通道读取的采样点数；不能大于设置的最大采样点数，否则报错。
        /// </summary>
        /// <param name="buf">AI数据一维缓冲区</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public void ReadData(ref double[] buf, int timeout= -1)
        {
            _threadException.ReportThreadExceptions();
            // samplesPerChannel is buf.Length / channels, rounded down; with 10 elements and 4
            // channels, 2 frames are read and the last 2 elements are left untouched.
            if (Mode == AIMode.Continuous || (Mode == AIMode.Finite && buf.Length <= SamplesToAcquire*Channels.Count))
            {
                ReadData(ref buf, buf.Length/Channels.Count, timeout);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采集方式为单点时不能调用ReadData（）。");
            }
        }

        /// <summary>
        /// Serves scaled copies of recent samples in Record mode while the writer thread keeps
        /// recording. Data taken here is removed from the preview buffer only, not from what goes
        /// to the file.
        /// </summary>
        public void GetRecordPreviewData(ref double[,] buf, int samplesPerChannel, int timeout)
        {
            _threadException.ReportThreadExceptions();
            // The column count must equal the channel count exactly, and the row count must be at
            // least samplesPerChannel.
            if (buf.GetLength(0) < samplesPerChannel || buf.GetLength(1) != Channels.Count)
            {
                JYLog.Print("GetRecordPreviewData:参数buf的大小不合理");
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "参数buf的大小不合理。");
            }

            // Held for the whole wait, so preview reads and data reads share _waitLock and never
            // run together.
            lock (_waitLock)
            {
                if (Mode != AIMode.Record)
                {
                    JYLog.Print("Not Record Mode cannot call this Method...");
                    throw (new JYDriverException(JYDriverExceptionPublic.CannotCall, "只有流盘模式能调用此方法。"));
                }
                // Preview data are served only while recording is still running.
                if (_recordDone || TaskDone)
                {
                    JYLog.Print("Record is Done...");
                    throw (new JYDriverException(JYDriverExceptionPublic.CannotCall, "任务结束时不用获取流盘时预览的数据。"));
                }

                if (samplesPerChannel <= 0)
                {
                    throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "数组长度不够。");
                }
                // 在流盘模式中，要确保预览数据个数一定大于每通道采集的数据个数，也就是说，预览数据接口中buf的行数一定要最终采集到的数据个数大。
                else if (buf.GetLength(0) < samplesPerChannel || buf.GetLength(1) < Channels.Count)
                {
                    JYLog.Print(JYLogLevel.ERROR, @"User Buffer Error!Buf.GetLength(0)={0}, Buf.GetLength(1)={1}",
                        buf.GetLength(0),
                        buf.GetLength(1));
                    throw new JYDriverException(JYDriverExceptionPublic.UserBufferError,
                        @"用户缓存错误!缓冲区的行={0}, 缓冲区的列={1}", buf.GetLength(0), buf.GetLength(1));
                }

                // Satisfied when the preview buffer holds samplesPerChannel frames or the task
                // ends; the writer thread re-checks it through ActivateWaitEvents after each
                // block.
                WaitEvent waitAI =
                   new WaitEvent(() => TaskDone || this._localPreviewBuffer.NumOfElement/Channels.Count >= samplesPerChannel);
                // A timeout is only logged; the method then returns whatever the preview buffer
                // holds, or nothing.
                if (!waitAI.EnqueueWait(this.EventQueue, timeout))
                {
                    JYLog.Print(JYLogLevel.DEBUG, "Timeout...");
                }

                JYLog.Print(JYLogLevel.DEBUG, "_localPreviewBuffer.NumOfElement={0}...",
                    _localPreviewBuffer.NumOfElement);
                // With an empty preview buffer, buf is returned unchanged.
                if (this._localPreviewBuffer.NumOfElement <= 0)
                {
                    JYLog.Print(JYLogLevel.DEBUG, "No samples...");
                    return;
                }
                // Reads fewer frames than asked when fewer are buffered: 300 frames asked with
                // 1200 ints over 4 channels gives 300, and with 800 ints gives 200.
                int numofSamplesPerChannel = Math.Min(samplesPerChannel, _localPreviewBuffer.NumOfElement / Channels.Count);
                // The mutex guards the preview buffer against the writer thread, which drops and
                // enqueues data in it. It is released before scaling, so the writer waits only for
                // the dequeue.
                if (this._previewBufferLock.WaitOne(-1))
                {
                    this._localPreviewBuffer.Dequeue(ref _previewDataConvertBuffer, numofSamplesPerChannel * Channels.Count);
                    this._previewBufferLock.ReleaseMutex();
                    // Only the first numofSamplesPerChannel rows of the larger staging array are
                    // scaled into buf.
                    ScaleRawData(_previewDataConvertBuffer, buf, numofSamplesPerChannel, GetRangeArray());
                    
                    JYLog.Print(JYLogLevel.DEBUG, "Get Record {0}",numofSamplesPerChannel);
                }
            }
        }

        #endregion

        #region 未缩放的方式读取数据

          /// <summary>
          /// Circular buffer of interleaved raw ints. The worker thread enqueues into it; the
          /// readers and the Record writer dequeue from it.
          /// </summary>
          private CircularBufferEx<int> _localBuffer;
        /// <summary>
        /// 异步读取非缩放数据至传入的缓冲区。
        /// </summary>
        /// <param name="buf">AI数据读取缓冲区。</param>
        /// <param name="samplesPerChannel">每信道采集的采样点数，且该参数与采集方式有关。连续采集方式；每信道按指定samplesPerChannel点数读取的数据。单点采集方式；每信道按指定samplesPerChannel点数读取的数据，该参数不能大于使用AddChannel()时指定的samplesToAcquire参数。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public unsafe void ReadRawData(IntPtr buf, int samplesPerChannel, int timeout)
        {
            _threadException.ReportThreadExceptions();
            if (Mode != AIMode.Continuous && Mode != AIMode.Finite)
            {
                JYLog.Print(JYLogLevel.ERROR, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData");
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData。");
            }
            // 有限点采样，单步采样，缺省采样模式
            if ((Mode == AIMode.Finite) && (!this._aiStarted && samplesPerChannel > AvailableSamples))
            {
                // A finite read on a stopped task with too little buffered data starts the task
                // itself, so a finite read needs no explicit Start. If enough data from an earlier
                // run is still buffered, it is served without restarting.
                Start();
            }

            // Continuous mode needs an explicit Start before reading.
            if (Mode == AIMode.Continuous && !this._aiStarted)
            {
                JYLog.Print(JYLogLevel.ERROR, "连续模式不允许未调用Start而读取数据");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "连续模式不允许未调用Start而读取数据。");
            }
            // After the task has ended only what remains can be read, and asking for more throws
            // instead of waiting.
            if (TaskDone && samplesPerChannel > AvailableSamples)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder,
                    "判断任务是否结束时已经不需要判断各通道待读取的样点数是否大于当前缓冲区内每通道可以读取的点数。");
            }
            // This test comes after the finite auto-start, so a finite read may already have
            // started the task before a zero or negative count is rejected.
            if (samplesPerChannel <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "各通道待读取的样点数要大于当前缓冲区内每通道可以读取的点数。");
            }
            bool isTimeOut = false;
            int samples = samplesPerChannel;
            lock (_waitLock)
            {
                // Satisfied by enough buffered frames or by the task ending; the worker re-checks
                // it through ActivateWaitEvents after each fetched block.
                WaitEvent waitAI =
                   new WaitEvent(
                       () => this.TaskDone || this.AvailableSamples >= samplesPerChannel);
                _threadException.ReportThreadExceptions();
                // EnqueueWait returns false when timeout milliseconds pass first; -1 waits with no
                // limit.
                if (!waitAI.EnqueueWait(this.EventQueue, timeout))
                {
                    isTimeOut = true;
                }
                
                int count = AvailableSamples;
                // A wait ended by the task finishing with fewer frames buffered reads only those,
                // e.g. 600 when 1000 were asked; the caller is not told how many were read.
                if (!isTimeOut && (count < samplesPerChannel))
                    samples = AvailableSamples;
                else if (isTimeOut)
                {
                    JYLog.Print(JYLogLevel.ERROR, "读取超时，需要返回确定性结果！");
                    throw new JYDriverException(JYDriverExceptionPublic.TimeOut,
                        "读取超时，需要返回确定性结果。");
                }
                // Copies samples × channels ints into the memory at buf, starting at its first
                // element.
                this._localBuffer.Dequeue(buf, 0, samples * Channels.Count);
            }
            if (isTimeOut)
            {
                throw new JYDriverException(JYDriverExceptionPublic.TimeOut,
                    "读取超时，需要返回确定性结果！");
            }
            if (_isOverflow)
            {
                JYLog.Print(JYLogLevel.ERROR, "缓冲区溢出，请提高读取速度");
                throw new JYDriverException(JYDriverExceptionPublic.BufferOverflow, "缓冲区溢出，请提高读取速度。");
            }
        }

        /// <summary>
        /// 读取非缩放数据至用户分配的缓冲区。
        /// </summary>
        /// <param name="buf">AI数据读取缓冲区。</param>
        /// <param name="samplesPerChannel">每信道采集的采样点数，且该参数与采集方式有关。连续采集方式；每信道按指定samplesPerChannel点数读取的数据。单点采集方式；每信道按指定samplesPerChannel点数读取的数据，该参数不能大于使用AddChannel()时指定的samplesToAcquire参数。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public unsafe void ReadRawData(ref int[,] buf, int samplesPerChannel, int timeout)
        {
            _threadException.ReportThreadExceptions();
            if (Mode != AIMode.Continuous && Mode != AIMode.Finite)
            {
                JYLog.Print(JYLogLevel.ERROR, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData");
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall, "Mode不是Finite或Continuous，不允许调用ReadData或ReadRawData。");
            }
            // The array must have exactly one column per channel and at least samplesPerChannel
            // rows.
            if (buf.GetLength(0) < samplesPerChannel || buf.GetLength(1) != Channels.Count)
            {
                JYLog.Print(@"User Buffer Error!Buf.GetLength(0)={0}, Buf.GetLength(1)={1}",
                    buf.GetLength(0),
                    buf.GetLength(1));
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "缓冲区二维数组设置错误,数组的行数应该等于每通道采样点数，数组的列数应该等于通道数。");
            }

            // 有限点采样，单步采样，缺省采样模式
            if ((Mode == AIMode.Finite) && (!this._aiStarted && samplesPerChannel > AvailableSamples))
            {
                Start();
            }

            if (Mode == AIMode.Continuous && !this._aiStarted)
            {
                JYLog.Print(JYLogLevel.ERROR, "连续模式不允许未调用Start而读取数据");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder, "连续模式不允许未调用Start而读取数据。");
            }
            if (this.TaskDone && samplesPerChannel > AvailableSamples)
            {
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder,
                    "判断任务是否结束时已经不需要判断各通道待读取的样点数是否大于当前缓冲区内每通道可以读取的点数。");
            }
            if (samplesPerChannel <= 0)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "各通道待读取的样点数要大于当前缓冲区内每通道可以读取的点数。");
            }            
            if ((buf.GetLength(1) < Channels.Count) || (buf.GetLength(0) < samplesPerChannel) )
            {
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError,
                    "缓冲区二维数组设置错误，数组的行数应该等于每通道采样点数，数组的列数应该等于通道数。");
            }
            bool isTimeOut = false;
            int samples = samplesPerChannel;
            
            lock (_waitLock)
            {
                WaitEvent waitAI = new WaitEvent(() => this.TaskDone || this.AvailableSamples >= samplesPerChannel);
                _threadException.ReportThreadExceptions();
                if (!waitAI.EnqueueWait(this.EventQueue, timeout))
                {
                    isTimeOut = true;
                }

                int count = AvailableSamples;
                if (!isTimeOut && (count < samplesPerChannel))
                {
                    samples = AvailableSamples;
                }
                else if (isTimeOut)
                {
                    JYLog.Print(JYLogLevel.ERROR, "读取超时，需要返回确定性结果！");
                    throw new JYDriverException(JYDriverExceptionPublic.TimeOut,
                        "读取超时，需要返回确定性结果。");
                }
                // After a short read, the rows beyond the frames taken keep their previous
                // contents.
                this._localBuffer.Dequeue(ref buf, samples * Channels.Count);
            }
            if (_isOverflow)
            {
                JYLog.Print(JYLogLevel.ERROR, "缓冲区溢出，请提高读取速度");
                throw new JYDriverException(JYDriverExceptionPublic.BufferOverflow, "缓冲区溢出，请提高读取速度。");
            }
        }

        /// <summary>
        /// 读取非缩放数据至用户分配的缓冲区；采样模式为：连续采集时，samplesPerChannel参数为每信道读取的采样点数，可以大于AvailableSamples；
        /// 如果小于AvailableSamples则读取samplesPerChannel个缩放后的完好数据，如果大于AvailableSamples则读取AvailableSamples个缩放后的额定数据。
        /// 采样模式为：单点采集时，samplesPerChannel参数为每通道读取的采样点数，不能大于设置的最大采样点数，否则报错。
        /// </summary>
        /// <param name="buf">AI数据二维缓存区</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public void ReadRawData(ref int[,] buf,int timeout= -1)
        {
            _threadException.ReportThreadExceptions();
            // The row count becomes samplesPerChannel; in Finite mode it may not exceed
            // SamplesToAcquire, and Record always throws.
            if (Mode == AIMode.Continuous || (Mode == AIMode.Finite && buf.GetLength(0) <= SamplesToAcquire))
            {
                ReadRawData(ref buf,buf.GetLength(0), timeout);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采集方式为单点时不能调用ReadRawData（）。");
            }
        }

        /// <summary>
        /// 读取非缩放数据至用户分配的缓冲区。
        /// </summary>
        /// <param name="buf">AI数据读取缓冲区。</param>
        /// <param name="samplesPerChannel">每信道采集的采样点数，且该参数与采集方式有关。连续采集方式；每信道按指定samplesPerChannel点数读取的数据。单点采集方式；每信道按指定samplesPerChannel点数读取的数据，该参数不能大于使用AddChannel()时指定的samplesToAcquire参数。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public void ReadRawData(ref int[] buf, int samplesPerChannel, int timeout)
        {
            _threadException.ReportThreadExceptions();
            // Reads through a temporary two-dimensional array. Its rows are contiguous, so the
            // block copy gives buf the same interleaved order; Buffer.BlockCopy throws if buf
            // holds fewer than samplesPerChannel × channels ints.
            int[,] dataToRead = new int[samplesPerChannel, this.Channels.Count];

            ReadRawData(ref dataToRead, samplesPerChannel, timeout);

            // 拷贝获取的数据到用户提供的一维数组中
            Buffer.BlockCopy(dataToRead, 0, buf, 0, samplesPerChannel*Channels.Count*RawTypeSize);

            dataToRead = null;
            GC.Collect();
        }

        /// <summary>
        /// 读取非缩放数据至用户分配的缓冲区；采样模式为：连续采集时，samplesPerChannel参数为每信道读取的采样点数，可以大于AvailableSamples；
        /// 如果小于AvailableSamples则读取samplesPerChannel个缩放后的完好数据，如果大于AvailableSamples则读取AvailableSamples个缩放后的额定数据。
        /// 采样模式为：单点采集时，samplesPerChannel参数为每通道读取的采样点数，不能大于设置的最大采样点数，否则报错。
        /// </summary>
        /// <param name="buf">AI数据一维缓冲区</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public void ReadRawData(ref int[] buf, int timeout = -1)
        {
            _threadException.ReportThreadExceptions();
            if (Mode == AIMode.Continuous || (Mode == AIMode.Finite && buf.Length <= SamplesToAcquire*Channels.Count))
            {
                // samplesPerChannel is buf.Length / channels, rounded down, so trailing elements
                // that do not make a whole frame are left untouched.
                ReadRawData(ref buf, buf.Length / Channels.Count, timeout);
            }
            else
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "采集方式为单点时不能调用ReadRawData（）。");
            }
        }
        #endregion

        #region 为了采集获取流盘时预览的缩放后的数据
        /// <summary>
        /// <para>用于获取流盘时提供的原始数据经过缩放后的预览数据。</para>
        /// <para>在流盘模式中，两个相连的预览数据之间的时间间隔大约为(1/采样率)*通道数。</para>
        /// <para>该函数只在流盘模式中可用。如果缓冲区中的缩放数据值为负值，函数也不会产生例外。</para>
        /// </summary>
        /// <param name="buf">流盘时通道预览数据的缓冲区。此数组中的每个元素对应一个通道的一个采样点，了该缓冲区内的数据具有异步写入的特点（物理内存被不确定的缓慢刷新），因此，用户不能对该缓冲区进行写操作，避免数据竞争导致计算机错误。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public void GetRecordPreviewData(ref double[,] buf,int timeout=-1)
        {
            // samplesPerChannel is rows × columns / channels, which equals the row count when the
            // columns match the channels, as the inner call requires.
            GetRecordPreviewData(ref buf,buf.Length/Channels.Count, timeout);
        }

        /// <summary>
        /// <para>用于获取流盘时提供的原始数据经过缩放后的预览数据。</para>
        /// <para>在流盘模式中，两个相连的预览数据之间的时间间隔大约为(1/采样率)*通道数。</para>
        /// <para>该函数只在流盘模式中可用。如果缓冲区中的缩放数据值为负值，函数也不会产生例外。</para>
        /// </summary>
        /// <param name="buf">流盘时通道预览数据的缓冲区。此数组中的每个元素对应一个通道的一个采样点，了该缓冲区内的数据具有异步写入的特点（物理内存被不确定的缓慢刷新），因此，用户不能对该缓冲区进行写操作，避免数据竞争导致计算机错误。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public void GetRecordPreviewData(ref double[] buf,int timeout=-1)
        {
            // samplesPerChannel is buf.Length / channels, rounded down; the result is interleaved
            // frame by frame.
            GetRecordPreviewData(ref buf,buf.Length / Channels.Count,timeout);
        }
        /// <summary>
        /// <para>用于获取流盘时提供的原始数据经过缩放后的预览数据。</para>
        /// <para>在流盘模式中，两个相连的预览数据之间的时间间隔大约为(1/采样率)*通道数。</para>
        /// <para>该函数只在流盘模式中可用。如果缓冲区中的缩放数据值为负值，函数也不会产生例外。</para>
        /// </summary>
        /// <param name="buf">流盘时通道预览数据的缓冲区。此数组中的每个元素对应一个通道的一个采样点，了该缓冲区内的数据具有异步写入的特点（物理内存被不确定的缓慢刷新），因此，用户不能对该缓冲区进行写操作，避免数据竞争导致计算机错误。</param>
        /// <param name="samplesPerChannel">该参数为需要读取的数据个数，即读取samplesPerChannel个通道的数据。</param>
        /// <param name="timeout">超时时间，默认永久等待；当timeout大于0时，则等待timeout毫秒，超时返回0。</param>
        public void GetRecordPreviewData(ref double[] buf, int samplesPerChannel, int timeout)
        {
            // buf must hold samplesPerChannel × channels doubles, which receive the interleaved
            // scaled frames.
            if (buf.Length < samplesPerChannel * Channels.Count)
            {
                JYLog.Print("GetRecordPreviewData:参数buf长度不足");
                throw new JYDriverException(JYDriverExceptionPublic.UserBufferError, "参数buf长度不足。");
            }

            double[,] dataToRead = new double[samplesPerChannel, Channels.Count];
            int bytesToCopy = samplesPerChannel * Channels.Count * sizeof(double);

            // 将一位数组拷贝到二维数组
            Buffer.BlockCopy(buf, 0,dataToRead, 0, bytesToCopy);
            // buf is copied in first, so that when the inner call returns without data, copying
            // back leaves buf as it was.
            GetRecordPreviewData(ref dataToRead, samplesPerChannel, timeout);

            // 将缩放后的数据从二维数组拷贝到原来的一维数组中
            Buffer.BlockCopy(dataToRead, 0, buf, 0, bytesToCopy);
        }
        #endregion 

        /// <summary>
        /// 用于获取关于流盘任务的记录情况。指示已记录的数据量和指示任务是否完成。
        /// </summary>
        /// <param name="recordedLength">已经记录的数据量。</param>
        /// <param name="recordDone">指示任务是否完成。</param>
        public void GetRecordStatus(out double recordedLength, out bool recordDone)
        {
            // Only valid in Record mode.
            if (Mode != AIMode.Record)
            {
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall,
                    "只有是流盘模式才能调用GetRecordStatus()方法。");
            }

            recordedLength = this._recordedLength;
            recordDone = this._recordDone;
            // Errors from the writer thread are raised after the status has been read.
            _threadException.ReportThreadExceptions();
        }

        /// <summary>
        /// 等待本次采集任务完成。
        /// </summary>
        /// <param name="timeout">等待超时时间，-1位永久等待。</param>
        /// <returns>任务是否完成; true 表示完成或者是已经完成，False表示等待超时。</returns>
        public bool WaitUntilDone(int timeout = -1)
        {
            _threadException.ReportThreadExceptions();
            // Returns true at once when the task has already ended. Otherwise it waits on the
            // event the TaskDone setter signals, then rethrows any worker exception even if the
            // wait succeeded.
            if (!TaskDone)
            {
                var result = _waitUntilDoneEvent.Wait(timeout);
                _threadException.ReportThreadExceptions();
                return result;
            }
            return true;
        }
       

        /// <summary>
        /// 开始数据采集。
        /// </summary>
        /// <exception cref="JYDriverException">[InterError] 内部软件错误。</exception>
        public void Start()
        {
            short status = 0;
            
            //检测任务是否正在运行，如果是则忽略start调用
            if (_aiStarted)
            {
                JYLog.Print(JYLogLevel.DEBUG, "AI已经启动，忽略Start");
                return;
            }
            // AIReserved belongs to the device, so a second task on the same device cannot start
            // while this one runs.
            if (_devHandle.AIReserved)
            {
                JYLog.Print(JYLogLevel.ERROR, "AI已被占用！");
                throw new JYDriverException(JYDriverExceptionPublic.CannotCall,
                    I18n.GetLabelValue("AINotAvaialble"));
            }

            if (Channels.Count < 1)
            {
                JYLog.Print(JYLogLevel.ERROR, "错误:未添加通道或添加的通道数超过了256");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder,
                    "未添加通道或添加的通道数超过了256。");
            }
            if (Channels.Count > 256)
            {
                JYLog.Print(JYLogLevel.ERROR, "错误:未添加通道或添加的通道数超过了256");
                throw new JYDriverException(JYDriverExceptionPublic.IncorrectCallOrder,
                    "未添加通道或添加的通道数超过了256。");
            }

            // Run state from the previous run is reset here, so counts, the overflow flag and
            // queued worker errors start fresh.
            _isOverflow = false;
            this._samplesFetchedPerChannel = 0;
            _recordDone = false;
            _finiteRetriggerFetchSamples = 0;
            _threadException.ClearThreadExceptions();
            // Programs channels and trigger; for a digital trigger it also reserves the DI line
            // that the catch block below and Stop release.
            AIConfig();

            try
            {
                this.ConfigContAcq();
                if (Mode == AIMode.Record)
                {
                    _recordCount = 0;
                    // One twentieth of a second of frames times channels, rounded up to a power of
                    // two: at 2000 Hz with 4 channels, (uint)(2000 / 20) = 100, × 4 = 400, giving
                    // 512 ints.
                    _recordBlockSize = (int)GetNearest2N((uint)(_adjustedSampleRate / 20)*(uint)Channels.Count);
                    _localPreviewBuffer =
                        new CircularBufferEx<int>(Math.Max(_recordBlockSize, (int) _adjustedSampleRate*Channels.Count));
       
                    CreateRecordFile();
                    // The mutex of the run before is disposed rather than left to the finalizer.
                    if (this._previewBufferLock != null)
                        this._previewBufferLock.Dispose();
                    this._previewBufferLock = new Mutex();
                    // Created here but started only after the card has been armed.
                    this._thdWriteDataFile = new Thread(this.ThdWriteDataFile);
                    _previewDataConvertBuffer = new int[_localPreviewBuffer.BufferSize*(AIMode.Record == Mode ? 4 : 1), Channels.Count];
                }
                this._thdAcquireData = new Thread(this.ThdAcquireData);

                // This call arms the hardware. AIReserved, TaskDone and _aiStarted are set only
                // after it succeeds, so a failure leaves the task stopped, and the catch block
                // frees the buffer, closes the record file and releases the trigger line.
                status = MCM204Import.MCM_AI_ContReadMultiChannels(_devHandle.CardID
                    ,(ushort)this.Channels.Count, this.GetChannelArray(), this.GetRangeArray(),
                    this._AIReadbuffer_alignment, this._AIDoubleBuffSize, this._adjustedSampleRate, MCM204Import.ASYNCH_OP);
                DriverUtil.CheckApiResultAndPrintLog("MCM_AI_ContReadMultiChannels", status, JYLogLevel.ERROR);
                _devHandle.AIReserved = true;
                JYLog.Print(JYLogLevel.DEBUG, "AI Started OK!");
                this.TaskDone = false;
                this._aiStarted = true;
                // Runs at the highest priority, and as a background thread it does not keep the
                // process alive.
                this._thdAcquireData.Priority = ThreadPriority.Highest;
                this._thdAcquireData.IsBackground = true;
                this._thdAcquireData.Start();
                if (Mode == AIMode.Record)
                {
                    this._thdWriteDataFile.Start();
                }
            }
            catch (Exception)
            {
                ReleaseBuffer();
                CloseRecordFile();
                if (Trigger.Type == AITriggerType.Digital)
                {
                    _devHandle.UnReserveDI(this, new int[] { (int)Trigger.Digital.Source - (int)(AITriCfgSource.DIN0) });
                }
                throw;
            }
        }

        /// <summary>
        /// Builds one configuration word per channel slot, indexed by channel ID. Each added
        /// channel's slot gets the pseudo-differential flag, its coupling value and the IEPE enable
        /// or disable flag; slots of channels not added stay 0.
        /// </summary>
        private void AIConfig()
        {
            ushort[] channels = new ushort[4];
            foreach (var channel in Channels)
            {
                int id = channel.ChannelID;
                channels[id] |= MCM204Import.MCM_AI_PseudoDifferential;
                channels[id] |= (ushort) channel.Coupling;
                channels[id] |= channel.EnableIEPE ? MCM204Import.MCM_AI_EnableIEPE : MCM204Import.MCM_AI_DisableIEPE;
            }

            short status = MCM204Import.MCM_AI_204_Chan_Config(_devHandle.CardID, channels[0], channels[1], channels[2], channels[3]);
            DriverUtil.CheckApiResult("MCM_AI_204_Chan_Config", status);

            // Trigger word: the immediate source, or the digital source and edge, or the analog
            // source and condition with its level passed separately. Start and stop sources are
            // both immediate.
            ushort trigConfigs = 0;
            double level = 0;
            switch (Trigger.Type)
            {
                case AITriggerType.Immediate:
                    trigConfigs |= (ushort) AITriCfgSource.Immediate;
                    break;

                case AITriggerType.Digital:
                    trigConfigs |= (ushort) Trigger.Digital.Source;
                    trigConfigs |= (ushort) Trigger.Digital.Edge;
                    // The DI line index is the source's offset from DIN0; Stop and the catch in
                    // Start release the same index.
                    _devHandle.ReserveCfgDI(this, new[] {(int) Trigger.Digital.Source - (int) AITriCfgSource.DIN0});
                    break;
                case AITriggerType.Analog:
                    trigConfigs |= (ushort) Trigger.Analog.Source;
                    trigConfigs |= (ushort) Trigger.Analog.Condition;
                    level = Trigger.Analog.Level;

                    break;
            }
            status = MCM204Import.MCM_AI_Trig_Config(_devHandle.CardID, (ushort) AITriStartSource.Immediate,
               (ushort) AITriStopSource.Immediate, trigConfigs, 0, 0, 0, level);
            DriverUtil.CheckApiResult("MCM_AI_Trig_Config", status);
        }

        /// <summary>
        /// Chooses single or double buffering, sizes and aligns the unmanaged read buffer, sets the
        /// per-channel buffer length, prepares _localBuffer and tells the card which buffer mode to
        /// use.
        /// </summary>
        private void ConfigContAcq()
        {
            short status;
            // 按有限采样、连续采样、流盘采样进行区别处理
            _enableAIDbfMode = false;
            switch (Mode)
            {
                case AIMode.Finite:
                    //当总的采样点数大于 10,000,000 时使用硬件双缓冲模式。
                    _enableAIDbfMode = SamplesToAcquire*Channels.Count > 10000000;
                    break;

                case AIMode.Continuous:
                case AIMode.Record:
                    _enableAIDbfMode = true;

                    break;
            }

            // Only a user-set length is checked: in double-buffer mode it must cover half a second
            // of samples, e.g. at least 1000 at 2000 Hz.
            if (this._enableAIDbfMode && _bufLenInSamples < (int)(SampleRate * 0.5) && _bufferLenSetByUser)
            {

                JYLog.Print(JYLogLevel.ERROR, "缓冲区设置太小！");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam,
                    I18n.GetLabelValue("InvalidBufferSetting"));
            }

            uint requestSize;
            // Block（256或512）的整数倍
            uint blockSize = _enableAIDbfMode ? FENLERIODevice.AIDoubleBufferBlockSize : FENLERIODevice.AISingleBufferBlockSize;
            switch (Mode)
            {
                case AIMode.Finite:
                    // 0.2 s of samples per channel, e.g. 400 at 2000 Hz. A result of 0 becomes 1,
                    // so the rounding below yields one full block instead of 0.
                    requestSize = (uint) (this._adjustedSampleRate*_doubleBufferLengthInSecond*2);
                    requestSize = requestSize == 0?1:requestSize;
                    var doubleBufferSize = GetNearestOfMBlocksize(requestSize, blockSize);
                    // 因为有的时候采样点数不是2kb的整数倍，如果使用采样点数作为硬件双缓存的设置参数会出现无法设置双缓冲模式的
                    // 错误，解决办法是，证明 无法设置双缓冲后使用非硬件双缓存模式，可稍微加大点数到2kb的整数倍。
                    if (!_enableAIDbfMode)
                    {
                        // Single-buffer finite mode holds the whole acquisition in one buffer:
                        // SamplesToAcquire rounded up to the block size, so with a 256-sample
                        // block, 1000 becomes 1024.
                        _AIDoubleBuffSize = GetNearestOfMBlocksize((uint) SamplesToAcquire, blockSize);
                    }
                    else
                    {
                        _AIDoubleBuffSize = doubleBufferSize;
                        _enableAIDbfMode = true;
                    }

                    break;

                case AIMode.Continuous:
                case AIMode.Record:

                    requestSize = (uint)(this._adjustedSampleRate * _doubleBufferLengthInSecond * 2);
                    requestSize = requestSize == 0 ? 1 : requestSize;
                    _AIDoubleBuffSize = GetNearestOfMBlocksize(requestSize, blockSize);
                    _enableAIDbfMode = true;
                    break;
            }

            // Bytes: buffer size per channel × channels × 4, plus 16 spare bytes, so the aligned
            // start below still leaves the full length.
            _AIReadbuffer = Marshal.AllocHGlobal((int) _AIDoubleBuffSize*Channels.Count*RawTypeSize + 16);
            // Rounds the address up to a multiple of 16: 0x1003 + 15 = 0x1012, divided by 16 is
            // 0x101, times 16 is 0x1010, at most 15 bytes in.
            _AIReadbuffer_alignment = new IntPtr(16*(((long) _AIReadbuffer + 15)/16));

            if (!_enableAIDbfMode)
            {
                // In single-buffer mode the software buffer only needs to hold the one finite
                // transfer.
                _bufLenInSamples = (int)_AIDoubleBuffSize;
            }
            else if (!_bufferLenSetByUser)
            {
                // Otherwise twenty seconds of samples per channel, unless the user set a length.
                _bufLenInSamples = (int)(SampleRate*20);
            }

            // An existing buffer is emptied and kept when it is large enough, or replaced
            // otherwise; data left from the last run is discarded either way.
            if (this._localBuffer == null)
            {
                this._localBuffer = new CircularBufferEx<int>(this._bufLenInSamples*Channels.Count);
            }
            else
            {
                this._localBuffer.Clear();
                if (this._localBuffer.CurrentCapacity < this._bufLenInSamples*Channels.Count)
                {
                    this._localBuffer = new CircularBufferEx<int>(this._bufLenInSamples*Channels.Count);
                }
            }
           
            if (this._enableAIDbfMode)
            {
                status = MCM204Import.MCM_AI_AsyncDblBufferMode(_devHandle.CardID, true);
            }
            else
            {
                status = MCM204Import.MCM_AI_AsyncDblBufferMode(_devHandle.CardID, false);
            }
           DriverUtil.CheckApiResultAndPrintLog("MCM_AI_AsyncDblBufferMode", status, JYLogLevel.ERROR);
        }

        /// <summary>
        /// Frees the unmanaged read buffer and drops the preview buffer. The zero test and reset
        /// leave the read buffer untouched on a second call.
        /// </summary>
        private void ReleaseBuffer()
        {
            if (_AIReadbuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_AIReadbuffer);
                _AIReadbuffer = IntPtr.Zero;
            }

            this._localPreviewBuffer = null;
        }

     
        /// <summary>
        /// 取消本次AI任务。
        /// </summary>
        // Synchronized: a Stop that meets another in progress, such as the one a worker thread
        // starts when a finite task or record ends, returns only once the task has stopped.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            lock (this)
            {
                if (!_aiStarted || _devHandle.CardID == unchecked((ushort)(-1)))
                {
                    JYLog.Print(JYLogLevel.DEBUG, "Stopped! Return...");
                    return;
                }
                // Cleared under the lock before anything else, so a Stop that comes later returns
                // at the check above.
                this._aiStarted = false;
            }

            if (this._devHandle != null)
            {
                // The device reservations are released before the threads are joined.
                this._devHandle.AIReserved = false;
                if (Trigger.Type == AITriggerType.Digital)
                {
                    _devHandle.UnReserveDI(this, new int[] { (int)Trigger.Digital.Source - (int)(AITriCfgSource.DIN0) });
                }
            }
            else
            {
                return;
            }
            // Set through the TaskDone property, so a WaitUntilDone in another thread is woken.
            this.TaskDone = true;
            if (Mode == AIMode.Record)
            {
                if (this._thdWriteDataFile.IsAlive)
                {
                    // The writer gets up to 30 seconds to drain its data and close the file before
                    // it is aborted.
                    if (!this._thdWriteDataFile.Join(30000))
                    {
                        this._thdWriteDataFile.Abort();
                        JYLog.Print(JYLogLevel.DEBUG, "WriteDataFile Thread Exit Abnormally...");
                    }
                }
                JYLog.Print(JYLogLevel.DEBUG, "WriteDataFile Thread Exit OK...");
            }
            // The acquisition thread ends once it sees TaskDone. It is joined first, as it may be
            // copying from the read buffer that is cleared and freed below.
            this._thdAcquireData.Join();
            JYLog.Print("Acquire Thread Exit OK...");
            if (this._devHandle == null)
                return;
            uint returnCount;
            int status = MCM204Import.MCM_AI_AsyncClear(_devHandle.CardID, out returnCount);

            this.ReleaseBuffer();
            DriverUtil.CheckApiResultAndPrintLog("UD_AI_AsyncClear", status, JYLogLevel.ERROR);
            JYLog.Print(JYLogLevel.DEBUG, "UD_AI_AsyncClear OK...");
            _threadException.ReportThreadExceptions();
        }

       
        #region private methods

        /// <summary>
        /// Stops the task from a worker thread, through BeginInvoke, and keeps what Stop throws for
        /// the caller instead of losing it with the invoke.
        /// </summary>
        private void StopAndKeepException()
        {
            try
            {
                this.Stop();
            }
            catch (Exception e)
            {
                this._threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
            }
        }

        /// <summary>
        /// AI 的独立线程（内部方法）。
        /// </summary>
        private void ThdAcquireData()
        {
            // Loops until TaskDone, polling the card about every millisecond. Each fetched block
            // goes into _localBuffer, and then the waiting readers are re-checked.
            JYLog.Print("AI Task Started...");
            int[] fetchedBuffer;

            // One fetch can return a whole buffer: _AIDoubleBuffSize frames of all channels.
            fetchedBuffer = new int[_AIDoubleBuffSize*Channels.Count];

            bool threadStopped = false;
            // Stop joins this thread, so it is run on another thread through BeginInvoke; calling
            // it here would wait on itself. TaskDone is set right after, so the loop ends and that
            // join returns.
            Action stopAndKeepException = StopAndKeepException;

            while (!TaskDone)
            {
                int fetchCount;
                try
                {
                    fetchCount = FetchBuffer(ref fetchedBuffer, out threadStopped);
                }
                catch (JYDriverException)
                {
                    // FetchBuffer has queued the driver's error for the caller. The task stops as
                    // on any other error in this thread, instead of the exception ending the process.
                    stopAndKeepException.BeginInvoke(null, null);
                    TaskDone = true;
                    break;
                }
                if (fetchCount > 0)
                {
                    try
                    {
                        // Counts frames. In double-buffer finite mode whole halves are counted, so
                        // a run can end with more than SamplesToAcquire frames buffered, and all
                        // of them stay readable.
                        this._samplesFetchedPerChannel += fetchCount/Channels.Count;

                        // The whole block is dropped if it does not fit; see EnQueueElems.
                        EnQueueElems(fetchedBuffer);

                    }
                    catch (Exception e)
                    {
                        JYLog.Print(JYLogLevel.ERROR, "ThdAcquireData 发生未知错误");
                        this._threadException.AppendThreadException(new JYDriverException("Inner Exception", e));

                        stopAndKeepException.BeginInvoke(null,null);
                        TaskDone = true;
                    }

                    if (Mode == AIMode.Finite)
                    {
                        // In single-buffer mode the card stops by itself after one transfer, which
                        // FetchBuffer reports through threadStopped.
                        if (threadStopped)
                        {
                            JYLog.Print(JYLogLevel.DEBUG, "Finite Task Done. stopped = {0}", threadStopped);
                            // 使用BeginInvoke避免造成死锁
                            stopAndKeepException.BeginInvoke(null, null);
                            TaskDone = true;
                        }
                        else if (this._samplesFetchedPerChannel>=SamplesToAcquire)
                        {
                            JYLog.Print(JYLogLevel.DEBUG, "Finite Task Done.");

                            // 使用BeginInvoke避免造成死锁
                            stopAndKeepException.BeginInvoke(null, null);

                            TaskDone = true;
                        }
                    }
                    
                    // Waiting readers are re-checked only after a fetch that returned data.
                    ActivateWaitEvents();
                }

                // Sleep(1) keeps the poll from spinning on the CPU.
                Thread.Sleep(1);
            }
            // A last pass after the loop releases every waiter still queued, since TaskDone is now
            // true.
            ActivateWaitEvents();
            JYLog.Print(JYLogLevel.DEBUG, "Fetch data Thread Exit!");
        }

        /// <summary>
        /// 用于将从硬件读取的数据存入本地的循环缓冲区。数据写入单位是将一个接收到的整个数据块写入到循环缓冲区中。
        /// 该函数在异步线程（ThdAcquireData）中调用，以便在使用非缩放读取数据方式时，避免缓冲区溢出。
        /// </summary>
        /// <param name="buffer">从硬件读取到本地的缓冲区。</param>
        private void EnQueueElems(int[] buffer)
        {
            // A block is enqueued whole or not at all. With a limit of 40000 frames on 4 channels
            // (160000 ints), 159000 ints held and a 2048-int block, the block is dropped and
            // _isOverflow set.
            if (this._localBuffer.NumOfElement + buffer.Length > this._bufLenInSamples * this.Channels.Count)
            {
                _isOverflow = true;
                return;
            }

            this._localBuffer.Enqueue(buffer);
        }

        private void ActivateWaitEvents()
        {
            // The count is read once at entry. Requeued waiters go to the back, so each
            // waiter present at entry is checked once per call, and unmet ones keep their order.
            // The queue's lock is the one EnqueueWait takes, as several threads call this.
            lock (EventQueue)
            for (int i = 0, count = EventQueue.Count; i < count; i++)
            {
                var waitAI = EventQueue.Dequeue();
                // Null or disabled entries are dropped from the queue.
                if (waitAI == null || !waitAI.IsEnabled)
                {
                    continue;
                }

                // Once the task is done, every remaining waiter is released whatever its
                // condition.
                if (TaskDone || waitAI.ConditionHandler())
                {
                    waitAI.Set();
                }
                else
                {
                    EventQueue.Enqueue(waitAI);
                }
            }
        }

        /// <summary>
        /// Record file stream and its writer, opened by CreateRecordFile in Start and closed by
        /// CloseRecordFile, either from the writer thread or from the catch in Start.
        /// </summary>
        FileStream _fs =null;
        BinaryWriter _wt = null;
        /// <summary>
        /// 流盘模式中的数据采集任务数据写入文件的线程函数（内部方法）。
        /// </summary>
        private void ThdWriteDataFile()
        {
            // Buffers for one block. The file holds raw interleaved ints, 4 bytes each, in the
            // machine's byte order.
            byte[] bytesToWrite = new byte[this._recordBlockSize * RawTypeSize];
            int[] dataToWrite = new int[this._recordBlockSize];
            int[] dataPreviewToWrite = new int[this._recordBlockSize];

            long totalWriteCount = 0;

            while (!TaskDone)
            {
                // Waits up to 100 ms for a full block; a timeout just loops back to test TaskDone
                // again.
                var waitAI =
                    new WaitEvent(
                        () => this.TaskDone || this._localBuffer.NumOfElement >= this._recordBlockSize);
                try
                {
                    if (!waitAI.EnqueueWait(this.EventQueue, 100))
                    {
                        continue;
                    }
                    // Tested again because the wait also ends when the task is done; partial
                    // blocks are left for the drain after the loop.
                    if (TaskDone || this._localBuffer.NumOfElement < this._recordBlockSize)
                    {
                        continue;
                    }
                    //Write data to file here.
                    _recordCount += this._recordBlockSize;
                    // 从内部队列中取走数据。
                    this._localBuffer.Dequeue(ref dataToWrite, this._recordBlockSize);
                    
                    Buffer.BlockCopy(dataToWrite, 0, bytesToWrite, 0, this._recordBlockSize*RawTypeSize);

                    WriteDataToFile(bytesToWrite, 0,
                        this._recordBlockSize*RawTypeSize);

                    totalWriteCount += this._recordBlockSize;
                    // Example: 8000 ints written with 4 channels at 2000 Hz gives 8000 / 4 / 2000
                    // = 1 s.
                    this._recordedLength = (double)totalWriteCount / Channels.Count / this._adjustedSampleRate;

                    // 更新预览缓冲区。
                    
                    if (this._previewBufferLock.WaitOne(1))
                    {
                        // Makes room when CurrentCapacity is below one block by dropping the
                        // oldest data in whole frames, (block − capacity) / channels + 1 of them.
                        // With block 512, capacity 500 and 4 channels, that is 12 / 4 + 1 = 4
                        // frames, 16 ints.
                        if(this._localPreviewBuffer.CurrentCapacity < this._recordBlockSize)
                        {
                            if(((this._recordBlockSize-this._localPreviewBuffer.CurrentCapacity)/Channels.Count+1)* Channels.Count < dataPreviewToWrite.Length )
                            {
                                this._localPreviewBuffer.Dequeue(ref dataPreviewToWrite, ((this._recordBlockSize - this._localPreviewBuffer.CurrentCapacity) / Channels.Count + 1)*Channels.Count);
                              
                            }
                            else
                            {
                                 // Drops the same count as the branch above, split in two because
                                 // dataPreviewToWrite holds only one block: the whole frames go
                                 // into it and the extra frame into remain.
                                 this._localPreviewBuffer.Dequeue(ref dataPreviewToWrite, (this._recordBlockSize - this._localPreviewBuffer.CurrentCapacity)/Channels.Count*Channels.Count);
                                int[] remain = new int[Channels.Count];
                                this._localPreviewBuffer.Dequeue(ref remain, Channels.Count);
                            }
                        }
                        // Reached only when the mutex was taken within 1 ms; otherwise this block
                        // is left out of the preview, though it is already in the file.
                        this._localPreviewBuffer.Enqueue(dataToWrite,this._recordBlockSize);

                        this._previewBufferLock.ReleaseMutex();
                        // Wakes preview readers that are waiting for data.
                        ActivateWaitEvents();
                    }

                    // 处理有限采样中已经达到指定记录时间的情况。
                    if (Record.Mode == RecordMode.FiniteLength && _recordedLength >= Record.Length)
                    {
                        JYLog.Print("Record 完成数据采集");
                        // Setting TaskDone ends both this loop and the acquisition loop.
                        TaskDone = true;
                    }
                }
                catch (Exception e)
                {
                    // An error on one block is kept for the caller, and the loop goes on with the
                    // next block.
                    _threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
                }
            }

            // 停止硬件。
            if (Record.Mode == RecordMode.FiniteLength)
            {
                // 使用BeginInvoke避免造成死锁. What this Stop throws, which reports this thread's own
                // errors, is kept for the caller.
                new Action(StopAndKeepException).BeginInvoke(null, null);
            }

            // 写剩余数据。
            try
            {
                // Drains what is left, but not past Record.Length. With 9.5 of 10 s written at
                // 2000 Hz on 4 channels, 0.5 × 2000 × 4 = 4000 ints remain allowed, taken at most
                // one block per write.
                if (Record.Mode == RecordMode.FiniteLength && this._recordedLength < Record.Length &&
                    this._localBuffer.NumOfElement > 0)
                {
                    while (this._recordedLength < Record.Length && this._localBuffer.NumOfElement > 0)
                    {
                        int samplesToRead = this._localBuffer.NumOfElement >
                                            (int)((Record.Length - _recordedLength) * _adjustedSampleRate * Channels.Count)
                            ? (int)((Record.Length - _recordedLength) * _adjustedSampleRate * Channels.Count)
                            : this._localBuffer.NumOfElement;

                        samplesToRead = Math.Min(samplesToRead, dataToWrite.Length);

                        this._localBuffer.Dequeue(ref dataToWrite, samplesToRead);
                        Buffer.BlockCopy(dataToWrite, 0, bytesToWrite, 0, samplesToRead*RawTypeSize);

                        WriteDataToFile(bytesToWrite, 0, samplesToRead*RawTypeSize);

                        totalWriteCount += samplesToRead;

                        this._recordedLength = (double)totalWriteCount / Channels.Count / this._adjustedSampleRate;
                    }
                }
                else if(Record.Mode ==RecordMode.Infinite)
                {
                    // In Infinite mode everything still buffered is written, at most one block per
                    // write.
                    while (this._localBuffer.NumOfElement > 0)
                    {
                        int samplesToRead = Math.Min(this._localBuffer.NumOfElement, this._recordBlockSize);
                        this._localBuffer.Dequeue(ref dataToWrite, samplesToRead);
                        Buffer.BlockCopy(dataToWrite, 0, bytesToWrite, 0, samplesToRead*RawTypeSize);

                        WriteDataToFile(bytesToWrite, 0, samplesToRead*RawTypeSize);

                        totalWriteCount += samplesToRead;

                        this._recordedLength = (double)totalWriteCount / Channels.Count / this._adjustedSampleRate;
                    }
                }

                if (Mode == AIMode.Record)
                {
                    // GetRecordStatus reports done only after this drain.
                    this._recordDone = true;
                }
            }
            catch (Exception e)
            {
                 _threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
            }

            //关闭文件。
            try
            {
                CloseRecordFile();
            }
            catch (Exception e)
            {
                JYLog.Print(e.Message);
                // A failed close can lose data still buffered, so it is reported like a failed write.
                _threadException.AppendThreadException(new JYDriverException("Inner Exception", e));
            }
        }

        int CreateRecordFile()
        {
            // Create truncates an existing file, so it holds this run only.
            _fs = new FileStream(this.Record.FilePath, FileMode.Create);
            _wt = new BinaryWriter(_fs);

            return 0;
        }

        /// <summary>
        /// Writes count bytes from data starting at index through the BinaryWriter opened in
        /// CreateRecordFile; the return value is always 0.
        /// </summary>
        int WriteDataToFile(byte[] data,int index, int count)
        {
            if(data == null)
            {
                throw new ArgumentException("data parameter cannot be null!");
            }

            _wt.Write(data, index, count);

            return 0;
        }

        /// <summary>
        /// Each handle is closed and then nulled, so a second call does nothing.
        /// </summary>
        int CloseRecordFile()
        {
            if(_wt != null)
            {
                _wt.Close();
                _wt = null;
            }
            if(_fs != null)
            {
                _fs.Close();
                _fs = null;
            }
            return 0;
        }


        /// <summary>
        /// Returns the card's range code by the rule GetValidRange applies: a range inside ±1.25 V
        /// gives AD_B_1_25_V, any other range within ±10 V gives AD_B_10_V, and an invalid range
        /// throws.
        /// </summary>
        private ushort GetVendorRange(double rangeLow, double rangeHigh)
        {
            if (rangeLow >= rangeHigh || rangeLow < -10 || rangeHigh > 10)
            {
                JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, I18n.GetLabelValue("InvalidChannelRange"));
            }
            if (rangeLow >= -1.25&&rangeHigh <= 1.25)
            {
                rangeLow = -1.25;
                rangeHigh = 1.25;
                return MCM204Import.AD_B_1_25_V;
            }
            rangeLow = -10;
            rangeHigh = 10;
            return MCM204Import.AD_B_10_V;
        }

        /// <summary>
        /// Snaps to the smaller of the two supported spans that contains the range: (−1, 1) becomes
        /// ±1.25, while (−2, 5) and (0, 1.5) become ±10. A low value not below high, or a range
        /// outside ±10, throws.
        /// </summary>
        private void GetValidRange(ref double rangeLow, ref double rangeHigh)
        {
            if (rangeLow >= rangeHigh || rangeLow < -10 || rangeHigh > 10)
            {
                JYLog.Print(JYLogLevel.ERROR, "Range Check Error.");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam,
                    I18n.GetLabelValue("InvalidChannelRange"));
            }

            if (rangeLow >= -1.25 && rangeHigh <= 1.25)
            {
                rangeLow = -1.25;
                rangeHigh = 1.25;
                return;
            }
            rangeLow = -10;
            rangeHigh = 10;
            return;
        }

        /// <summary>
        /// 调整后的采样率。
        /// </summary>
        /// <param name="sampleRate"></param>
        /// <returns></returns>
        private double GetSampleRate(double sampleRate)
        {

            // Rounds up to the next supported rate: up to the device minimum gives the minimum,
            // then 2000, 4000, 8000, 16000, 32000 or 64000, and anything above 64000 gives the
            // device maximum; e.g. 3000 → 4000 and 50000 → 64000.
            if (sampleRate <= 0 || sampleRate > _devHandle.MaxSampleRateSingleChannel)
            {
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam,
                    I18n.GetLabelValue("IllegalSampleRate",
                        string.Format("0, {0}", _devHandle.MaxSampleRateSingleChannel)));
            }

            if (sampleRate <= FENLERIODevice.MinSampleRateSingleChannel)
            {
                sampleRate = FENLERIODevice.MinSampleRateSingleChannel;
            }
            else if (sampleRate <= 2000)
            {
                sampleRate = 2000;
            }
            else if (sampleRate <= 4000)
            {
                sampleRate = 4000;
            }
            else if (sampleRate <= 8000)
            {
                sampleRate = 8000;
            }
            else if (sampleRate <= 16000)
            {
                sampleRate = 16000;
            }
            else if (sampleRate <= 32000)
            {
                sampleRate = 32000;
            }
            else if (sampleRate <= 64000)
            {
                sampleRate = 64000;
            }
            else
            {
                sampleRate = _devHandle.MaxSampleRateSingleChannel;
            }

            return sampleRate;
        }

        /// <summary>
        /// Shifting left by 8 keeps the low 24 bits of each raw int at the top of a 32-bit int with
        /// their sign. Dividing by 2^32 gives a fraction in [−0.5, 0.5), and the factor 20 or 2.5
        /// spans ±10 V or ±1.25 V; e.g. raw 0x400000 becomes 2^30, then 0.25, then 5 V.
        /// </summary>
        private void ScaleRawData(int[,] rawData, double[] scaledData, int samples, ushort[] scaleRange)
        {
            if (scaleRange.Length != rawData.GetLength(1))
            {
                JYLog.Print("scale range error!");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "原始数据长度和Scale转换数据长度不等。");
            }
            int nchnOfRaw = Channels.Count;

            // Rows are capped by the raw data, so asking for more samples than rawData holds
            // scales only what is there.
            int nsampling = Math.Min((rawData.Length / Channels.Count), samples);
            
            for (int i = 0; i < nchnOfRaw; i++)
            {
                ushort curRange = scaleRange[i];
                switch (curRange)
                {
                    case MCM204Import.AD_B_10_V:
                        for (int j = 0; j < nsampling; j++)
                        {
                            scaledData[j * nchnOfRaw + i] = ((rawData[j, i] << 8) / 4294967296.0) * 20;
                        }
                        break;
                    case MCM204Import.AD_B_1_25_V:
                        for (int j = 0; j < nsampling; j++)
                        {
                            scaledData[j * nchnOfRaw + i] = ((rawData[j, i] << 8) / 4294967296.0) * (2.5);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Nothing is checked here: samples rows of Channels.Count ints are read and as many
        /// doubles written, so both memory blocks must be that large. Any code other than AD_B_10_V
        /// uses the 2.5 factor.
        /// </summary>
        unsafe private void ScaleRawData(IntPtr rawData, IntPtr scaledData, int samples)
        {
            int nchnOfRaw = Channels.Count;
            if (nchnOfRaw <= 0)
            {
                return;
            }

            double tmpRangeFactor = 0;

            ushort[] scaleRanges = GetRangeArray();

            for (int i = 0; i < nchnOfRaw; i++)
            {
                tmpRangeFactor = scaleRanges[i] == MCM204Import.AD_B_10_V ? 20 : 2.5;

                for (int j = 0; j < samples; j++)
                {
                    ((double*)scaledData + j * nchnOfRaw)[i] = ((((int*)rawData + j * nchnOfRaw)[i]) << 8) / 4294967296.0 * tmpRangeFactor;
                }
            }
        }
        /// <summary>
        /// Same scaling into a two-dimensional result; rows beyond samples, or beyond rawData's row
        /// count, are not written.
        /// </summary>
        private void ScaleRawData(int[,] rawData, double[,] scaledData, int samples, ushort[] scaleRange)
        {
            if (scaleRange.Length != rawData.GetLength(1))
            {
                JYLog.Print("scale range error!");
                throw new JYDriverException(JYDriverExceptionPublic.ErrorParam, "原始数据长度和Scale转换数据长度不等。");
            }
            int nchnOfRaw = rawData.GetLength(1);

            int nsampling = Math.Min(rawData.GetLength(0), samples);

            for (int i = 0; i < nchnOfRaw; i++)
             {
                 ushort curRange = scaleRange[i];
                 switch (curRange)
                 {
                     case MCM204Import.AD_B_10_V:
                         for (int j = 0; j < nsampling; j++)
                         {

                             scaledData[j, i] = (rawData[j, i] << 8) / 4294967296.0 * 20;
                         }
                         break;
                     case MCM204Import.AD_B_1_25_V:
                         for (int j = 0; j < nsampling; j++)
                         {
 
                             scaledData[j, i] = (rawData[j, i] << 8) / 4294967296.0 * (2.5);
 
                         }
                         break;
                     
                 }
             }
        }

        /// <summary>
        /// Channel numbers in Channels order for MCM_AI_ContReadMultiChannels; IDs 0 to 3 map to
        /// themselves.
        /// </summary>
        private ushort[] GetChannelArray()
        {
            var channelArray = new ushort[Channels.Count];
            for (int i = 0; i < Channels.Count; i++)
            {
                switch (Channels[i].ChannelID)
                {
                    case 0:
                        channelArray[i] = 0;
                        break;

                    case 1:
                        channelArray[i] = 1;
                        break;

                    case 2:
                        channelArray[i] = 2;
                        break;

                    case 3:
                        channelArray[i] = 3;
                        break;
                }
            }
            return channelArray;
        }

        /// <summary>
        /// 获取量程数组。
        /// </summary>
        /// <returns></returns>
        private ushort[] GetRangeArray()
        {
            // One range code per channel in Channels order, which is also the column order of the
            // raw data.
            var rangeArray = new List<UInt16>(Channels.Count);
            rangeArray.AddRange(Channels.Select(
                    aiChannel => GetVendorRange(aiChannel.RangeLow, aiChannel.RangeHigh)));
            return rangeArray.ToArray();
        }

        /// <summary>
        /// 获取最近的符合块大小的内存大小。
        /// </summary>
        /// <param name="requestSize"></param>
        /// <param name="blockSize"></param>
        /// <returns></returns>
        private static uint GetNearestOfMBlocksize(uint requestSize, uint blockSize)
        {
            // Rounds up to a multiple of blockSize by stepping one at a time: 1000 with block 256
            // becomes 1024. 0 stays 0, and a block size of 0 returns the request unchanged.
            if (blockSize <= 0u)
            {
                return requestSize;
            }

            while (requestSize % blockSize != 0)
            {
                ++requestSize;
            }
            return requestSize;
        }

        /// <summary>
        /// Smallest power of two not below a, for a from 1 to 2^31 − 1. It shifts a until its top
        /// bit reaches bit 31, and the low-bit test chooses between rounding up and an exact power:
        /// 400 → 512, 512 → 512, 1 → 1.
        /// </summary>
        private UInt32 GetNearest2N(UInt32 a)
        {
            UInt32 n = 1;

            if (a <= 0)
            {
                return n;
            }

            for (int j = 0; j < 32; j++)
            {
                a <<= 1;
                if ((a & 0x80000000) == 0x80000000)
                {
                    if ((a & 0x7fffffff) > 0)
                    {
                        n <<= 32 - j - 1;
                        break;
                    }
                    else
                    {
                        n <<= 32 - j - 2;
                        break;
                    }
                }
            }

            return n;
        }

        /// <summary>
        /// Returns the number of ints copied into retbuffer, or 0 when nothing is ready; stopped
        /// reports that the card has stopped.
        /// </summary>
        private int FetchBuffer(ref int[] retbuffer, out bool stopped)
        {
            short status = 0;
            stopped = false;
            if (_enableAIDbfMode)
            {
                bool halfready;
                bool isStopped;
                status = MCM204Import.MCM_AI_AsyncDblBufferHalfReady(_devHandle.CardID, out halfready, out isStopped);
                // A failed half-ready check is queued for the caller, but 0 is returned, so
                // polling goes on.
                if (status < 0)
                {
                    JYLog.Print("D2K_AI_AsyncDblBufferHalfReady failed! Error code={0}", status);

                    _threadException.AppendThreadException(new JYDriverException(status, "Inner Exception"));

                    return 0;
                }
                stopped = isStopped;
                // 当传输允许时，将硬件缓冲区中的数据，传输给系统对应的内存(!= 应用缓冲区)
                if (halfready)
                {
                    // One half has filled; it is moved into the aligned buffer, and all
                    // _AIDoubleBuffSize frames are passed on.
                    status = MCM204Import.MCM_AI_AsyncDblBufferTransfer(_devHandle.CardID, this._AIReadbuffer_alignment);
                    if (status != 0)
                    {
                        JYLog.Print("D2K_AI_AsyncDblBufferHalfReady failed! Error code={0}", status);

                        _threadException.AppendThreadException(new JYDriverException(status, "Inner Exception"));

                        throw new JYDriverException(JYDriverExceptionPublic.InterError,
                            "内部错误。");
                    }

                    // 拷贝从硬件缓冲区读取到的数据到应用缓冲区
                    Marshal.Copy(_AIReadbuffer_alignment, retbuffer, 0, (int)this._AIDoubleBuffSize*Channels.Count);
            // 计算获取到的数据的个数
                    return (int)this._AIDoubleBuffSize*Channels.Count;
                }
            }
            else
            {
                uint stopcount;
                // Single-buffer mode returns nothing until the card reports that the finite
                // transfer stopped; then the whole buffer is copied at once.
                status = MCM204Import.MCM_AI_AsyncCheck(_devHandle.CardID, out stopped, out stopcount);
                
                if (status != 0)
                {
                    _threadException.AppendThreadException(new JYDriverException(status, "Inner Exception"));
                    throw new JYDriverException(JYDriverExceptionPublic.InterError,
                        "内部错误。");
                }
                if (stopped)
                {
                    status = MCM204Import.MCM_AI_AsyncClear(_devHandle.CardID, out stopcount);
                    if (status != 0)
                    {
                        _threadException.AppendThreadException(new JYDriverException(status, "Inner Exception"));
                        throw new JYDriverException(JYDriverExceptionPublic.InterError,
                            "内部错误。");
                    }
                    Marshal.Copy(this._AIReadbuffer_alignment, retbuffer, 0, (int)(this._AIDoubleBuffSize*Channels.Count));
                    return (int)(this._AIDoubleBuffSize*Channels.Count);
                }
            }
            return 0;
        }
        #endregion
    }
}
