/*
 * Fetches a localized message template from the embedded resources and fills in its placeholders.
 * The Chinese resource file is chosen only when the thread culture name is exactly "zh-CN"; every
 * other culture uses English.
 */
using System;
using System.Resources;
using System.Text;
using System.Threading;

namespace FENLERIO
{
    /// <summary>
    /// 多语言类
    /// </summary>
    internal static class I18n
    {/// <summary>
        /// 用于指明资源文件的默认目录。
        /// IDE产生的代码中包含多语言资源文件，这些文件在产生代码
        /// 的时候会统一放在“命名空间.Resources.locale”目录下，这里需要指明该
        /// 目录名。
        /// </summary>
        private const string DefaultNamespace = "FENLERIO";

        /// <summary>
        /// 中文资源文件名
        /// </summary>
        private const string CnI18nFile = @"Resources.locale.i18n_zh_cn";

        /// <summary>
        /// 英文资源文件名
        /// </summary>
        private const string EnI18nFile = @"Resources.locale.i18n_en_us";

        /// <summary>
        /// 获取label内容
        /// 根据多语言资源文件获取当前操作环境下的标签的内容
        /// </summary>
        /// <param name="labelKey">label在资源文件中的关键字</param>
        /// <param name="param">label中需要动态替换的字段</param>
        /// <returns></returns>
        public static string GetLabelValue(string labelKey, params string[] param)
        {
            string resourceFileName;
            if (Thread.CurrentThread.CurrentCulture.Name.Equals("zh-CN"))
            {
                resourceFileName = CnI18nFile;
            }
            else
            {
                resourceFileName = EnI18nFile;
            }

            // The base name is the namespace plus the file, for example
            // "FENLERIO.Resources.locale.i18n_en_us". A new ResourceManager is created on every
            // call.
            var labelInstance = new ResourceManager(string.Format("{0}.{1}",DefaultNamespace,resourceFileName),typeof(I18n).Assembly);

            string label = labelInstance.GetString(labelKey);

            if (label == null)
            {
                // An unknown key comes back as the key text itself, unformatted, so callers still
                // get a non-null message.
                return labelKey;
            }

            // Parameters fill {0}, {1} and so on in order. With no parameters, the template is
            // returned untouched, so any braces in it stay literal.
            if (param.Length > 0)
            {
                label = string.Format(label, param);
            }

            return label;
        }
    }
}
