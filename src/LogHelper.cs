/*
 * Runs a background logging pipeline. Callers build MsgInfo entries and pass them to WriteLog,
 * which filters them by AllowLog and adds them to a shared static queue under a lock. The static
 * constructor starts a thread-pool worker that takes entries off that queue and hands each one to
 * every registered ILogWriter. TxtLogWriter is the only writer the constructor registers. The
 * constructor also reads app settings for the level filter, root path, retention days and file
 * size, then deletes day folders older than the retention period. TxtLogWriter appends one line
 * per entry to a file under Log\year\month\yyyyMMdd, rolling the file over to a numbered name once
 * it grows past LogSize megabytes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Common.Log
{

    /// <summary>
    /// 错误记录对象
    /// </summary>
    public class MsgInfo
    {
        /// <summary>
        /// 标题
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// 异常内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 错误类型
        /// </summary>
        public ErrLevel ErrLevel { get; set; }

        /// <summary>
        /// 添加时间
        /// </summary>
        public string AddTime { get; set; }

        /// <summary>
        /// Picks a sub-folder under the day folder for this entry. Unknown means no sub-folder, and
        /// the level name becomes the file name prefix instead (see WriteLogInfo).
        /// </summary>
        public PathEnum FileNamePath { get; set; }

        public MsgInfo()
        {
            // Defaults apply only when an initializer does not set them, so `new MsgInfo { Content
            // = ... }` is logged as Error into the HotTemp folder.
            ErrLevel = ErrLevel.Error;
            // The time is captured when the entry is built, not when it is written, and it already
            // carries its label. A written line therefore holds both this creation time and a
            // bracketed write time added by WriteToLogFile.
            AddTime = "  ->  AddTime : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // 赋默认值
            FileNamePath = PathEnum.HotTemp;
        }
    }

    /// <summary>
    /// 系统内部日志，通过后台线程统一写入日志文件
    /// </summary>
    public class LogHelper
    {
        /// <summary>
        /// 异常队列
        /// </summary>
        private static readonly Queue<MsgInfo> srMsgQueue = new Queue<MsgInfo>();

        /// <summary>
        /// 日志记录
        /// </summary>         
        private static readonly List<ILogWriter> srLogWriters = new List<ILogWriter>();

        /// <summary>
        /// 日志存储根目录
        /// </summary>
        static public string LogRootPath = Directory.GetCurrentDirectory();

        /// <summary>
        /// 应用程序配置节点
        /// </summary>
        static public string AllowLog = "all";

        /// <summary>
        /// The limit is in megabytes, because WriteToLogFile multiplies it by 1024 * 1024. The
        /// default 10 triggers rollover once a file passes 10,485,760 bytes. InitAppConfig only
        /// accepts values from 10 to 100.
        /// </summary>
        static public int LogSize = 10;

        /// <summary>
        /// Retention in days, used only by the startup cleanup in InitAppConfig.
        /// </summary>
        static public int LogSaveTime = 7;

        /// <summary>
        /// 构造函数：静态初始化
        /// </summary>
        static LogHelper()
        {
            try
            {
                // 增加文件日志记录
                srLogWriters.Add(new TxtLogWriter());

                // 线程异步写Log
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // The loop never exits, so this worker keeps a pool thread busy for the life
                    // of the process. When the queue is empty it sleeps 30 ms between checks.
                    MsgInfo errorMsg = null;
                    while (true)
                    {
                        if (srMsgQueue.Count > 0)
                        {
                            lock (srMsgQueue)
                            {
                                // Dequeues under the same lock that WriteLog uses for Enqueue.
                                errorMsg = srMsgQueue.Dequeue();
                            }
                            if (errorMsg == null) continue;
                            foreach (var writer in srLogWriters)
                            {
                                try
                                {
                                    writer.WriteLogInfo(errorMsg);
                                }
                                catch (Exception)
                                {
                                    // A message that cannot be written is dropped, so the worker
                                    // goes on with the next one.
                                }
                            }

                            errorMsg = null;
                        }
                        else
                            Thread.Sleep(30);
                    }
                });
                // 读取配置文件
                InitAppConfig();
            }
            catch (Exception)
            {
                // This runs from the static constructor, so the message is only queued when the
                // filter allows Error. The worker was started before InitAppConfig, so it writes this
                // message and later ones once the static constructor has finished.
                WriteLog(new MsgInfo { Content = "日志初始化错误。" });
            }
        }

        /// <summary>
        /// 初始化 config 配置参数
        /// </summary>
        private static void InitAppConfig()
        {
            //写入日志的级别

            string logAllowLevel = ConfigurationManager.AppSettings["LogAllowLevel"];
            if (!string.IsNullOrEmpty(logAllowLevel))
                AllowLog = logAllowLevel;

            // 设置日志存储根目录
            string logRootPath = ConfigurationManager.AppSettings["LogRootPath"];
            if (!string.IsNullOrEmpty(logRootPath))
            {
                int logPath;

                // The setting is read as a numeric switch, not as a path. Only 1 changes the root,
                // to a folder under ApplicationData. Any other number or non-numeric text keeps
                // the current directory.
                if (int.TryParse(logRootPath, out logPath))
                {
                    //为工具定义存储路径
                    if (logPath == 1)
                    {
                        LogRootPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TalreRex\\CabinetTool";
                    }

                }
            }

            //设置日志存留时间
            string logSaveTime = ConfigurationManager.AppSettings["LogSaveTime"];
            if (!string.IsNullOrEmpty(logSaveTime))
            {
                int saveTime;

                // No range check is applied here. With 0, every day folder dated before today is
                // deleted, because any positive TotalDays is greater than 0.
                if (int.TryParse(logSaveTime, out saveTime))
                {
                    LogSaveTime = saveTime;
                }
            }



            //设置日志文件大小
            string logSize = ConfigurationManager.AppSettings["LogSize"];
            if (!string.IsNullOrEmpty(logSize))
            {
                int size;

                if (int.TryParse(logSize, out size))
                {
                    // Out-of-range sizes fall back to the default rather than being clamped. For
                    // example, both 5 and 200 become 10.
                    if (size < 10 || size > 100)
                        size = 10;

                    LogSize = size;
                }
            }


            //清除过期日志文件
            //获取年文件夹

            string[] years = GetFilePath(LogRootPath + "\\Log");

            // Formatting today as yyyyMMdd and parsing it back gives midnight, so the subtraction
            // below yields whole days. A folder eight days old gives 8 > 7 and is deleted; one
            // seven days old gives 7 and is kept.
            string nowDays = DateTime.Now.ToString("yyyyMMdd");
            DateTime today = DateTime.ParseExact(nowDays, "yyyyMMdd", CultureInfo.InvariantCulture);



            // GetFilePath returns null for a missing folder, so a missing Log root simply skips
            // the cleanup.
            if (years != null)
            {
                for (int i = 0; i < years.Length; i++)
                {
                    //获取月文件夹
                    string[] months = GetFilePath(LogRootPath + "\\Log\\" + years[i]);

                    if (months != null)
                    {
                        for (int j = 0; j < months.Length; j++)
                        {
                            //获取日文件夹
                            string[] days = GetFilePath(LogRootPath + "\\Log\\" + years[i] + "\\" + months[j]);

                            if (days != null)
                            {
                                for (int k = 0; k < days.Length; k++)
                                {
                                    //计算时间差
                                    DateTime day;
                                    // Folder names not in yyyyMMdd form are left alone. Year and
                                    // month folders are never deleted, even after all their day
                                    // folders have gone.
                                    if (DateTime.TryParseExact(days[k], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                                        && (today - day).TotalDays > LogSaveTime)
                                    {
                                        // The recursive delete also removes category sub-folders
                                        // and rolled-over files. An exception here stops the rest
                                        // of the cleanup and reaches the static constructor's
                                        // catch.
                                        Directory.Delete(LogRootPath + "\\Log\\" + years[i] + "\\" + months[j] + "\\" + days[k], true);
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="exceptionTxt"></param>
        public static void WriteLog(MsgInfo exceptionTxt)
        {
            // "no" in any letter case turns off all logging.
            if (AllowLog.ToLower()=="no") return;
            // "all" passes every level. Any other value passes only the level whose enum name
            // matches it, ignoring case; for example, "warn" lets only ErrLevel.Warn through. A
            // null entry is never queued.
            if (exceptionTxt != null && (AllowLog.ToLower() == "all" || AllowLog.ToLower() == exceptionTxt.ErrLevel.ToString().ToLower()))
            {
                lock (srMsgQueue)
                {
                    srMsgQueue.Enqueue(exceptionTxt);
                }
            }
        }

        /// <summary>
        /// FileNamePath is not set here, so entries logged through this overload keep the
        /// constructor default and go to the HotTemp folder.
        /// </summary>
        public static void WriteLog(string caption,string log, ErrLevel errLevel)
        {
            WriteLog(new MsgInfo {Caption = caption, Content =log, ErrLevel = errLevel });
        }

        /// <summary>
        /// 返回指定路径下的所有文件（完整路径）
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public static String[] GetFileNames(String directoryPath)
        {
            // A missing directory raises FileNotFoundException instead of returning an empty
            // array.
            if (!IsExistDirectory(directoryPath))
            {
                throw new FileNotFoundException();
            }
            return Directory.GetFiles(directoryPath);
        }

        /// <summary>
        /// 判断目录是否存在
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public static bool IsExistDirectory(String directoryPath)
        {
            return Directory.Exists(directoryPath);
        }


        /// <summary>
        /// 获取指定路径下的所有文件夹
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string[] GetFilePath(string path)
        {
            // Returns only the last path segment of each subdirectory, not full paths, so callers
            // rebuild paths by concatenation as InitAppConfig does. Returns null when the path
            // does not exist.
            if (Directory.Exists(path))
            {
                String[] directories = Directory.GetDirectories(path);
                String[] names = new string[directories.Length];
                for (int i = 0; i < directories.Length; i++)
                {
                    names[i] = Path.GetFileName(directories[i]);

                }
                return names;
            }
            else
                return null;
        }

    }

    public class SqlLogWriter : ILogWriter
    {
        public void WriteLogInfo(MsgInfo msg)
        {

        }
    }

    /// <summary>
    /// 日志接口对象
    /// </summary>
    public interface ILogWriter
    {
        /// <summary>
        /// Called on the logging worker thread. If this throws, the worker drops that entry for
        /// this writer and moves on.
        /// </summary>
        void WriteLogInfo(MsgInfo msg);
    }

    /// <summary>
    /// 异常日志文件对象，2014年10月29日 14:30:09 
    /// </summary>
    public class TxtLogWriter : ILogWriter
    {

        /// <summary>
        ///  文件存储路径
        /// </summary>
        private string mLogFile;




        private void WriteToLogFile(string text, ErrLevel err)
        {
            // The file name is mLogFile followed by "_<level>.log". For example, an Error entry in
            // a category folder gives "..\HotTemp\_Error.log".
            string logName = mLogFile + "_" + err + ".log";
            if (File.Exists(logName))
            {
                FileInfo fi = new FileInfo(logName);

                //log文件过大时，重命名，以序号为后缀
                if (fi.Length > LogHelper.LogSize * 1024 * 1024)
                {
                    // Finds the first unused number to append after ".log", such as "_Error.log1"
                    // and then "_Error.log2". The full file is renamed to that name, so the append
                    // below starts a new file.
                    int suffix = 1;
                    while (true)
                    {
                        if(File.Exists(logName + suffix))
                        {
                            suffix++;
                        }
                        else
                        {
                            break;
                        }
                    }


                    fi.MoveTo(logName + suffix);

                }
            }

            // FileMode.Append creates the file if it is missing. The file is opened and closed for
            // every line, and FileShare.ReadWrite lets other readers open it in the meantime.
            using (var fs = new FileStream(logName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                using (var sw = new StreamWriter(fs, Encoding.UTF8))
                {

                    //写入log时，格式为：[级别]   ->  AddTime : 添加时间 => 标题 内容 [写入时间]

                    sw.Write(text + " " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff] ") + "\r\n");
                    sw.Close();
                }
                fs.Close();
            }


        }
        #region 实现接口方法
        /// <summary>
        /// 写入信息
        /// </summary>
        /// <param name="model"></param>
        public void WriteLogInfo(MsgInfo model)
        {
            // A call that threw before the reset at the end may have left a path in mLogFile.
            mLogFile = "";

            // The month is not zero-padded (for example "3"), but the cleanup only parses
            // day-folder names, so it is unaffected by this.
            string path = LogHelper.LogRootPath + "\\Log\\" + DateTime.Now.Year + "\\" + DateTime.Now.Month + "\\" + DateTime.Now.ToString("yyyyMMdd");
            
            // With a category set, the file name part stays whatever mLogFile held before, which
            // is empty here, so the file is "<category folder>\_<level>.log". Only with
            // Unknown does the level also become the file name, giving "<day
            // folder>\Error_Error.log".
            if (model.FileNamePath != PathEnum.Unknown)
            {
                path += "\\" + model.FileNamePath;
            }
            else
                mLogFile = model.ErrLevel.ToString();
            
            // CreateDirectory also creates any missing year and month folders along the way.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            mLogFile =path + "\\" +  mLogFile;
            // The level tag written here is upper case for every level except Test, which is
            // written as "[Test]".
            switch (model.ErrLevel)
            {
                case ErrLevel.Info:
                    {

                        WriteToLogFile("[INFO] " + model.AddTime + " => " + model.Caption + " " + model.Content,model.ErrLevel);
                        break;
                    }
                case ErrLevel.Debug:
                    {
                        WriteToLogFile("[DEBUG] " + model.AddTime + " => " + model.Caption + " " + model.Content, model.ErrLevel);
                        break;
                    }
                case ErrLevel.Warn:
                    {
                        WriteToLogFile("[WARN] " + model.AddTime + " => " + model.Caption + " " + model.Content, model.ErrLevel);
                        break;
                    }
                case ErrLevel.Error:
                    {
                        WriteToLogFile("[ERROR] " + model.AddTime + " => " + model.Caption + " " + model.Content, model.ErrLevel);
                        break;
                    }
                case ErrLevel.Status:
                    {
                        WriteToLogFile("[STATUS] " + model.AddTime + " => " + model.Caption + " " + model.Content, model.ErrLevel);
                        break;
                    }
                case ErrLevel.Test:
                {
                    WriteToLogFile("[Test] " + model.AddTime + " => " + model.Caption + " " + model.Content, model.ErrLevel);
                    break;

                }
                default:
                    // Only reached for a value outside the declared ErrLevel members. The worker
                    // catches the exception, so the entry is dropped and mLogFile is cleared at
                    // the start of the next call.
                    throw new ArgumentOutOfRangeException();
            }




            // Resetting here keeps the next message from prefixing the previous full path. An
            // exception thrown above skips this reset, so the method also resets at its start.
            mLogFile = "";
        }

        #endregion


    }




}
