/*
 * Declares the status codes, option values and native entry points used to drive MCM devices
 * through MDASK_Lib.dll. Every entry point returns a short status: 0 means success, and each
 * failure code named here is negative. The class keeps no managed state; device state lives in the
 * native library and is selected by the ushort card number each call takes. The error codes
 * describe calls on unregistered cards, so a card is registered with MCM_Register_Card before the
 * calls that take its number, and freed with MCM_Release_Card when done.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLERIO
{
    /// <summary>
    /// Holds only constants and static extern declarations, so it is never instantiated and every
    /// call goes straight to native code.
    /// </summary>
    internal class MCM204Import
    {
        #region 定義

        #region Error Code

        internal const short MAX_MCM_DEVICE = 250;
        internal const int MAX_READ_COUNT = 1024000;

        /// <summary>
        /// Callers can treat any negative return from the entry points below as failure and look up
        /// its meaning here.
        /// </summary>
        internal const short NoError = 0;
        internal const short ErrorUnknownHostName = -1;  // 設備主機名稱有誤或該主機名無法解析 
        internal const short ErrorTooManyCardRegistered = -3;  // Library可紀錄的設備數不足  
        internal const short ErrorCardNotRegistered = -4;  // 設備尚未註冊造成的無效操作  
        internal const short ErrorInvalidAdRange = -7;  // 指定的類比通道量程有誤造成的無效操作  
        internal const short ErrorTransferCountTooLarge = -15; // 轉換張數指定過大或Buffer空間不足  
        internal const short ErrorBadCardType = -22;  // 無效的設備型號  
        internal const short ErrorAccessViolationDataCopy = -301;  // 不正常的陣列存取  
        internal const short ErrorNoModuleFound = -302;  // 未掃描該型號設備  
        internal const short ErrorConflictWithSyncMode = -310;  // 違反系統唯一性核心相同 
        internal const short ErrorChanGainQueueTooLarge = -328;  // 轉換通道數量設定過大, 超過規格允許最大通道數量 
        internal const short ErrorNullPoint = -398;  // EtherBuffer是一個空指標 
        internal const short ErrorInvalidTransferCount = -410;  // 無效的轉換張數 
        internal const short ErrorUndefinedKernelError = -420;  // 未定義Kernel錯誤，可能為內部錯誤 
        internal const short ErrorStatusTypeNotDefine = -11001;  // 無法儲存不明的Status Type類型 
        internal const short ErrorCardIsNotDefine = -11002;  // 設備編號未知 
        internal const short ErrorIsNotSupport = -11003;  // 與硬體設備通訊無法支援該功能 
        internal const short ErrorAIChannelIdxOutofRange = -11004;  // 類比輸入通道超出範圍 
        internal const short ErrorAOChannelIdxOutofRange = -11005;  // 類比輸出通道超出範圍 
        internal const short ErrorDILineIdxOutofRange = -11006;  // 數位輸入Bit超出範圍 
        internal const short ErrorDOLineIdxOutofRange = -11007;  // 數位輸出Bit超出範圍 
        internal const short ErrorGPTCPortIdxOutofRange = -11008;  // General Purpose Timer/Counter通道超出範圍 
        internal const short ErrorOutOfDeviceMemory = -11009;  // 硬體設備記憶體超限 
        internal const short ErrorOutOfAIMaxFrequency = -11010;  // AI頻率超出最大速度限制 
        internal const short ErrorRedundantRegister = -11011;  // 重複註冊硬體設備 
        internal const short ErrorCardIsNotRegistered = -11012;  // 硬體設備未註冊即進行未被允許的操作導致失敗 
        internal const short ErrorLoadingCustomLibrary = -11013;  // 讀取自建函式庫檔失敗 
        internal const short ErrorLoadingCustomFunction = -11014;  // 自建函式庫內的某函式讀取錯誤 
        internal const short ErrorBadConfigParameter = -11015;  // 硬體設備設定配置參數錯誤  
        internal const short ErrorUndefinedJsonFormat = -11016;  // 不明由SYS(CPS***)回傳的JSON檔格式 
        internal const short ErrorLoadingAdMsgCps = -11017;  // 讀取AI_Msg.cps檔失敗 
        internal const short ErrorJsonArray = -11018;  // 由MCM(CPS)回傳至SYS(CPS)的JSON檔格式錯誤 
        internal const short ErrorCardWithoutConfig = -11019;  // 設備配置參數設定未完成造成啟動設備失敗 
        internal const short ErrorCardIsBusy = -11020;  // 硬體設備被獨佔而造成啟動AI失敗 
        internal const short ErrorNetRequestNotFound = -11404;  // 網路封包丟失 
        internal const short ErrorNetRequestTimeout = -11408;  // 連線逾時 

        #endregion

        #region Analog Input

        //MCM_AI_ContConfig Parameters 
        internal const ushort MCM_AI_CONVSRC_INT = (0 << 1);  // Use Interrupt Timer at 200KHz 

        /// <summary>
        /// Range codes are passed as the AdRange argument of the ContRead and ContVScale calls;
        /// scale a block with the same code it was read with so raw counts map to the matching
        /// voltage span.
        /// </summary>
        internal const ushort AD_B_10_V = 1;  // +/-10.0 V 
        internal const ushort AD_B_1_25_V = 4;  // +/-1.25 V 

        /// <summary>
        /// Shifting 0 still gives 0, so this flag and the other zero-valued flags contribute no
        /// bits when OR-ed together; they only give the default state a name.
        /// </summary>
        internal const ushort MCM_AI_PseudoDifferential = (0 << 7);  // Input AI0~AI3 Single-ended 
        /// <summary>
        /// Coupling uses bit 4 (value 16) and IEPE uses bit 8 (value 256), so one of each can share
        /// a ushort without overlap, e.g. AC plus IEPE is 16 | 256 = 272.
        /// </summary>
        internal const ushort MCM_AI_Coupling_AC = (1 << 4);  // AC coupling 
        internal const ushort MCM_AI_Coupling_DC = (0 << 4);  // DC coupling 
        internal const ushort MCM_AI_EnableIEPE = (1 << 8);  // Enable IEPE Mode 
        internal const ushort MCM_AI_DisableIEPE = (0 << 8);  // Disable IEPE Mode 

        /// <summary>
        /// Trigger sources are the sequential codes 0 to 8, not bit flags, so exactly one source is
        /// chosen per value and OR-ing two of them yields a different source.
        /// </summary>
        internal const ushort MCM_AI_TRGSRC_SOFT = 0;  // 軟體觸發 
        internal const ushort MCM_AI_TRGSRC_AI0 = 1;  // AI0訊號作為觸發源 
        internal const ushort MCM_AI_TRGSRC_AI1 = 2;  // AI1訊號作為觸發源 
        internal const ushort MCM_AI_TRGSRC_AI2 = 3;  // AI2訊號作為觸發源 
        internal const ushort MCM_AI_TRGSRC_AI3 = 4;  // AI3訊號作為觸發源 
        internal const ushort MCM_AI_TRGSRC_DIO0 = 5;  // DIO訊號線0作為觸發源 
        internal const ushort MCM_AI_TRGSRC_DIO1 = 6;  // DIO訊號線1作為觸發源 
        internal const ushort MCM_AI_TRGSRC_DIO2 = 7;  // DIO訊號線2作為觸發源 
        internal const ushort MCM_AI_TRGSRC_DIO3 = 8;  // DIO訊號線3作為觸發源  

        //AI Trig Mode
        internal const ushort MCM_AI_TrgPositive = 0;  // Rising-edge Mode     
        /// <summary>
        /// Value 16 is numerically equal to MCM_AI_Coupling_AC, so this flag carries its meaning
        /// only in the trigger-mode argument of MCM_AI_Trig_Config.
        /// </summary>
        internal const ushort MCM_AI_TrgNegative = (1 << 4);  // Falling-edge Mode 

        //AI Chan Config 
        internal const ushort AI_CH_0 = 0;  // 類比訊號線0 
        internal const ushort AI_CH_1 = 1;  // 類比訊號線1 
        internal const ushort AI_CH_2 = 2;  // 類比訊號線2 
        internal const ushort AI_CH_3 = 3;  // 類比訊號線3 

        //DIO Chan Config 
        internal const ushort DIO_CH_0 = 0;  // 數位訊號線0 
        internal const ushort DIO_CH_1 = 1;  // 數位訊號線1 
        internal const ushort DIO_CH_2 = 2;  // 數位訊號線2 
        internal const ushort DIO_CH_3 = 3;  // 數位訊號線3 

        internal const ushort MCM_AI_TRGMOD_POST = 0;  // Post Trigger Mode 

        #endregion

        #region Digital Input/Output

        //MCM_AI_ContStatus Parameters 
        internal const ushort ASYNCH_OP = 0;
        internal const ushort SYNCH_OP = 1;

        internal const ushort LOW = 0;
        internal const ushort HIGH = 1;

        internal const ushort DISABLE = 0;
        internal const ushort ENABLE = 1;

        #endregion

        #endregion

        #region Function

        #region const

        /// <summary>
        /// A bare file name is resolved through the normal DLL search path the first time any
        /// extern in this class is called; a missing library shows up then as DllNotFoundException,
        /// not at startup.
        /// </summary>
        public const string MDASK_DLL_FILE_NAME = "MDASK_Lib.dll";

        #endregion

        #region general

        /// <summary>
        /// No import here sets CallingConvention or CharSet, so each one uses the platform default
        /// convention and ANSI string marshaling. availableModules is a raw pointer the caller
        /// allocates, sizes and frees.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_Device_Scan(out ushort moduleNum, IntPtr availableModules);

        /// <summary>
        /// hostName is marshaled as a null-terminated ANSI copy that lives only for the duration of
        /// the call.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_Register_Card(string hostName);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_Release_Card(ushort CardNumber);

        #endregion

        #region Analog Input

        //Ai Async
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_AsyncCheck(ushort CardNumber, out bool stopped, out UInt32 AccessCnt);

        /// <summary>
        /// Each out bool and the Enable bool in this class are marshaled as a 4-byte Win32 BOOL by
        /// default, so the native side reads and writes a full int for them.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_AsyncClear(ushort CardNumber, out UInt32 AccessCnt);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_AsyncDblBufferHalfReady(ushort CardNumber, out bool HalfReady, out bool StopFlag);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_AsyncDblBufferMode(ushort CardNumber, bool Enable);

        /// <summary>
        /// Buffer is unmanaged memory the garbage collector does not track; the caller keeps it
        /// allocated, for example with Marshal.AllocHGlobal or a pinned GCHandle, and large enough
        /// for whatever the native call writes.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_AsyncDblBufferTransfer(ushort CardNumber, IntPtr Buffer);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_AsyncDblBufferOverrun(ushort CardNumber, ushort op, out ushort overrunFlag);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_ContReadChannel(ushort CardNumber, ushort Channel, ushort AdRange, IntPtr Buffer, UInt32 ReadCount,
                                                                                  double SampleRate, ushort SyncMode);

        /// <summary>
        /// Chans and AdRanges are blittable arrays pinned only during the call, so NumChans should
        /// not exceed their lengths, e.g. two channels need both arrays to hold at least two
        /// entries.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_ContReadMultiChannels(ushort CardNumber, ushort NumChans, UInt16[] Chans, UInt16[] AdRanges, IntPtr Buffer, UInt32 ReadCount,
                                                                                            double SampleRate, ushort SyncMode);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_204_Chan_Config(
          ushort CardNumber,
          ushort wChanCfg1,
          ushort wChanCfg2,
          ushort wChanCfg3,
          ushort wChanCfg4);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_Trig_Config(
        ushort CardNumber,
        ushort wConvSrc,
        ushort wTrigMode,
        ushort wTrigCtrl,
        UInt32 wReTrigCnt,
        UInt32 dwDLY1Cnt,
        UInt32 dwDLY2Cnt,
        double dwTrgLevel);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_Temperature_TReadChannel(ushort CardNumber, ushort Channel, out double temperature);

        /// <summary>
        /// The array overload pins both arrays just for the call, so count must not exceed either
        /// length; the IntPtr overload below leaves lifetime and size to the caller.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_ContVScale(ushort CardNumber, ushort adRange, UInt32[] readingArray, double[] voltageArray, uint count);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_ContVScale(ushort CardNumber, ushort adRange, IntPtr readingArray, IntPtr voltageArray, uint count);

        /// <summary>
        /// readingArray and period are raw pointers, so the same lifetime and size rules as the
        /// IntPtr scaling overload apply, with count bounding both.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_ContTachometerScale(ushort CardNumber, IntPtr readingArray, IntPtr period, uint count);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_AI_204_Tachometer(ushort CardNumber, short mode);

        #endregion

        #region Digital Input/Output

        /// <summary>
        /// A blittable array is pinned rather than copied, so a value the native code writes into
        /// State is visible to the caller; pass an array with at least one element.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_DI_ReadLine(ushort CardNumber, ushort Port, ushort Line, UInt16[] State);

        /// <summary>
        /// ref passes the address of Value, so the port reading overwrites the caller's variable in
        /// place when the call succeeds.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_DI_ReadPort(ushort CardNumber, ushort Port, ref UInt32 Value);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_DO_WriteLine(ushort CardNumber, ushort Port, ushort Line, ushort Value);

        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_DO_WritePort(ushort CardNumber, ushort Port, UInt32 Value);

        /// <summary>
        /// Only the short status comes back; the call has no out parameter, so success or failure
        /// is the whole result seen here.
        /// </summary>
        [DllImport(MDASK_DLL_FILE_NAME)]
        public static extern short MCM_204_Calibration(ushort wCardNumber);

        #endregion
        #endregion
    }
}
