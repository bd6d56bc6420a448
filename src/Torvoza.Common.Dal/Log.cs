/*
 * Appends timestamped text to the file named by KINGSHOP_LOG, or kingshop.log when unset. SaveLog
 * writes synchronously. AsynWriteApiLog formats the shared SingleInstanceVariable.ApiLogs into one
 * string on the caller's thread and hands only that string to a background task. Every write goes
 * through Append, which holds one static lock and drops any exception thrown while writing the
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 日志：错误、信息与接口调用日志追加写入 LogFile
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Serializes appends from SaveLog and background tasks within this process; it does not
        /// coordinate with other processes.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// 日志实例
        /// </summary>
        public static Log Instance { get; } = new Log();

        /// <summary>
        /// 日志文件：环境变量 KINGSHOP_LOG，默认 "kingshop.log"
        /// </summary>
        public static string LogFile
        {
            get
            {
                string file = Environment.GetEnvironmentVariable("KINGSHOP_LOG");
                // Read on every write, so a changed variable takes effect at the next entry.
                return string.IsNullOrWhiteSpace(file) ? "kingshop.log" : file;
            }
        }

        /// <summary>
        /// 记录异常（不抛异常）
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="ex">异常</param>
        public void SaveLog(string title, Exception ex)
        {
            // A null exception logs the title with an empty message.
            SaveLog(title, ex == null ? string.Empty : ex.ToString());
        }

        /// <summary>
        /// 记录信息：时间、标题、内容（不抛异常）
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="message">内容</param>
        public void SaveLog(string title, string message)
        {
            Append(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, title, message, Environment.NewLine));
        }

        /// <summary>
        /// 异步写接口日志：同步取下 SingleInstanceVariable.ApiLogs 当前的内容（调用方随后可能 Clear），再在后台写入文件
        /// </summary>
        public static void AsynWriteApiLog()
        {
            List<ApiLogModel> logs = SingleInstanceVariable.ApiLogs;
            // A null or empty list formats nothing and starts no task.
            if (logs == null || logs.Count == 0)
                return;

            StringBuilder text = new StringBuilder();
            // One timestamp, the time of this call, is used for the whole batch rather than each
            // entry's own time.
            DateTime now = DateTime.Now;
            // Formatting works over ToArray copies rather than the live lists; null entries and
            // null Parameter lists are skipped.
            foreach (ApiLogModel log in logs.ToArray())
            {
                if (log == null)
                    continue;
                text.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [ApiLog] ID={1} Name={2}", now, log.ID, log.Name).AppendLine();
                if (log.Parameter == null)
                    continue;
                foreach (ApiParameterModel p in log.Parameter.ToArray())
                {
                    text.AppendFormat(
                        "    EOrderID={0} KSCustomer_ID={1} PlatformID={2} RetailOrderID={3} guid={4} IsSuccess={5} RequestDateTime={6:yyyy-MM-dd HH:mm:ss} ThirdApiName={7} RequestParam={8} Result={9}",
                        p.EOrderID, p.KSCustomer_ID, p.PlatformID, p.RetailOrderID, p.guid, p.IsSuccess, p.RequestDateTime, p.ThirdApiName, p.RequestParam, p.Result).AppendLine();
                }
            }

            string content = text.ToString();
            // Only the finished string is captured, so the caller can clear ApiLogs right after
            // return; the task is not awaited.
            Task.Run(() => Append(content));
        }

        /// <summary>
        /// 追加写入日志文件；写入失败时忽略
        /// </summary>
        private static void Append(string content)
        {
            try
            {
                lock (_fileLock)
                {
                    File.AppendAllText(LogFile, content, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // 日志写入失败不影响业务
            }
        }
    }
}
