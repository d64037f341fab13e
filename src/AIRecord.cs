namespace FENLERIO
{
    /// <summary>
    /// 流盘（Record）模式的设置。
    /// </summary>
    public sealed class AIRecord
    {
        /// <summary>
        /// 流盘文件路径
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// 流盘方式：有限长度或无限长度
        /// </summary>
        public RecordMode Mode { get; set; }
        /// <summary>
        /// 有限长度流盘的时长，单位秒
        /// </summary>
        public double Length { get; set; }
    }
}
