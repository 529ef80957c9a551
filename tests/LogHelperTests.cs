/*
 * Tests LogHelper the way a calling program uses it: writing messages, start-up from a config
 * file, and the folder helpers. Each write test points LogHelper.LogRootPath at its own temporary
 * folder. It then polls the expected file until the background writer has put the text there. The
 * start-up tests run LogHelper in a new AppDomain whose config file and current directory they
 * choose, so its static set-up reads those settings afresh. The test then reads the resulting
 * fields back from the domain's data.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

// The tests change LogHelper's static fields and share its one writer thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Log.Tests
{
    /// <summary>
    /// LogHelper as a calling program uses it: writing, start-up and the folder helpers.
    /// </summary>
    public class LogHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty root under
        /// the temp folder.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "CommonLogTests", Guid.NewGuid().ToString("N"));

        public LogHelperTests()
        {
            Directory.CreateDirectory(mRoot);
        }

        public void Dispose()
        {
            // The folder is deleted recursively, and an IOException is ignored so that a log file
            // still in use does not fail the test.
            try
            {
                Directory.Delete(mRoot, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void WriteLog_AppendsEachMessageToItsDatedFile()
        {
            // Set before writing, because each message lands under
            // LogRootPath/Log/year/month/yyyyMMdd.
            LogHelper.LogRootPath = mRoot;
            var unknown = new MsgInfo { Caption = "cap1", Content = "one", ErrLevel = ErrLevel.Warn, FileNamePath = PathEnum.Unknown };
            var byDefault = new MsgInfo { Caption = "cap3", Content = "three" };

            LogHelper.WriteLog(unknown);
            LogHelper.WriteLog("cap2", "two", ErrLevel.Info);
            LogHelper.WriteLog(byDefault);

            string day = DayFolder(mRoot);
            // Unknown at Warn goes straight into the day folder as Warn_Warn.log, and the line
            // begins with the level tag, the message's AddTime, then caption and content.
            Assert.StartsWith("[WARN] " + unknown.AddTime + " => cap1 one [", WaitFor(Path.Combine(day, "Warn_Warn.log"), "cap1 one"));
            // The whole file is one line: a 10-character date and a 12-character time such as
            // hh:mm:ss.fff, appear once after "AddTime :" and again in brackets before the closing
            // CRLF.
            Assert.Matches(@"^\[INFO\]   ->  AddTime : [-0-9]{10} [:.0-9]{12} => cap2 two \[[-0-9]{10} [:.0-9]{12}\] \r\n$",
                WaitFor(Path.Combine(day, "HotTemp", "_Info.log"), "cap2 two"));
            Assert.StartsWith("[ERROR] " + byDefault.AddTime + " => cap3 three [", WaitFor(Path.Combine(day, "HotTemp", "_Error.log"), "cap3 three"));
        }

        [Fact]
        public void WriteLog_GoesOnWithTheNextMessageWhenAFileCannotBeWritten()
        {
            LogHelper.LogRootPath = mRoot;
            // The RL category gets its own subfolder in the day folder.
            string folder = Path.Combine(DayFolder(mRoot), "RL");
            // A folder where the Warn file belongs makes that write fail.
            Directory.CreateDirectory(Path.Combine(folder, "_Warn.log"));

            // This write targets a directory and fails.
            LogHelper.WriteLog(new MsgInfo { Caption = "not", Content = "written", ErrLevel = ErrLevel.Warn, FileNamePath = PathEnum.RL });
            LogHelper.WriteLog(new MsgInfo { Caption = "written", Content = "after", ErrLevel = ErrLevel.Info, FileNamePath = PathEnum.RL });

            // Passing proves the writer goes on to the next queued message after that failure.
            WaitFor(Path.Combine(folder, "_Info.log"), "written after");
        }

        [Fact]
        public void WriteLog_KeepsOnlyTheLevelsThatLogAllowLevelAllows()
        {
            LogHelper.LogRootPath = mRoot;
            try
            {
                // "no" drops every message, whatever its level.
                LogHelper.AllowLog = "no";
                LogHelper.WriteLog("dropped", "by no", ErrLevel.Warn);
                LogHelper.AllowLog = "WARN";
                LogHelper.WriteLog("dropped", "by level", ErrLevel.Error);
                LogHelper.WriteLog(null);
                LogHelper.WriteLog("kept", "warn", ErrLevel.Warn);
            }
            finally
            {
                // AllowLog is static, so it is put back to "all" even on failure, letting later
                // tests log every level.
                LogHelper.AllowLog = "all";
            }

            // One thread writes the queue in order, so what was queued before "kept" is on disk by now.
            string folder = Path.Combine(DayFolder(mRoot), "HotTemp");
            Assert.DoesNotContain("dropped", WaitFor(Path.Combine(folder, "_Warn.log"), "kept warn"));
            // No Error message got through, so the file was never created.
            Assert.False(File.Exists(Path.Combine(folder, "_Error.log")));
        }

        [Fact]
        public void WriteLog_RollsAFileLargerThanLogSizeOverToTheFirstFreeNumber()
        {
            LogHelper.LogRootPath = mRoot;
            // LogSize is in megabytes; with LogSize 10 the limit is 10 * 1024 * 1024 = 10485760
            // bytes.
            long limit = LogHelper.LogSize * 1024L * 1024;
            string full = Path.Combine(DayFolder(mRoot), "ImageQuality", "_Debug.log");
            string over = Path.Combine(DayFolder(mRoot), "RL", "_Status.log");
            // Exactly at the limit, which does not count as larger.
            MakeFile(full, limit);
            MakeFile(over, limit + 1);
            // Number 1 is taken, so the rollover must pick 2.
            File.WriteAllText(over + "1", "older");

            LogHelper.WriteLog(new MsgInfo { Caption = "at", Content = "limit", ErrLevel = ErrLevel.Debug, FileNamePath = PathEnum.ImageQuality });
            LogHelper.WriteLog(new MsgInfo { Caption = "rolled", Content = "over", ErrLevel = ErrLevel.Status, FileNamePath = PathEnum.RL });

            Assert.StartsWith("[STATUS] ", WaitFor(over, "rolled over"));
            // The oversized file moved whole to _Status.log2, and the new message started a fresh
            // _Status.log.
            Assert.Equal(limit + 1, new FileInfo(over + "2").Length);
            Assert.Equal("older", File.ReadAllText(over + "1"));
            // A file at the limit is appended to rather than rolled over.
            Assert.True(new FileInfo(full).Length > limit);
            Assert.False(File.Exists(full + "1"));
        }

        [Fact]
        public void StartUp_ReadsTheConfigAndDeletesExpiredDayFolders()
        {
            DateTime today = DateTime.Today;
            string kept = DayFolder(mRoot, today.AddDays(-2));
            string expired = DayFolder(mRoot, today.AddDays(-3));
            // This folder has no day-folder name, so clean-up must leave it.
            string other = Path.Combine(mRoot, "Log", "2020", "1", "notes");
            Directory.CreateDirectory(DayFolder(mRoot, today));
            Directory.CreateDirectory(kept);
            Directory.CreateDirectory(expired);
            Directory.CreateDirectory(other);

            // LogRootPath=0 uses the current directory, which is mRoot here. LogSaveTime=2 keeps
            // today and the two days before, and LogSize=500 is rejected.
            AppDomain domain = StartInFreshDomain(mRoot, "LogAllowLevel=Warn", "LogRootPath=0", "LogSaveTime=2", "LogSize=500");

            Assert.Equal("Warn", domain.GetData("AllowLog"));
            Assert.Equal(Path.GetFullPath(mRoot), Path.GetFullPath((string)domain.GetData("LogRootPath")));
            Assert.Equal(2, domain.GetData("LogSaveTime"));
            // 500 was replaced by 10.
            Assert.Equal(10, domain.GetData("LogSize"));
            Assert.True(Directory.Exists(DayFolder(mRoot, today)));
            Assert.True(Directory.Exists(kept));
            Assert.False(Directory.Exists(expired));
            Assert.True(Directory.Exists(other));
        }

        [Fact]
        public void StartUp_RootPathOneUsesApplicationDataAndASizeInRangeStays()
        {
            // LogRootPath=1 puts the root under the user's ApplicationData folder.
            AppDomain domain = StartInFreshDomain(mRoot, "LogRootPath=1", "LogSize=50");

            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\", (string)domain.GetData("LogRootPath"));
            // 50 is accepted as given.
            Assert.Equal(50, domain.GetData("LogSize"));
        }

        [Fact]
        public void StartUp_WritesTheInitErrorAndLaterMessagesWhenTheConfigCannotBeRead()
        {
            // The add element is never closed, so the config cannot be parsed; the root still ends
            // up in the current directory, mRoot.
            StartInFreshDomain(mRoot, "<configuration><appSettings><add key=\"LogSize\" value=\"10\"></appSettings></configuration>", WriteAfterStart);

            string log = WaitFor(Path.Combine(DayFolder(mRoot), "HotTemp", "_Error.log"), "after start-up");
            // The start-up error is logged at Error into the same HotTemp file as the later
            // message.
            Assert.Contains(" =>  日志初始化错误。 [", log);
        }

        [Fact]
        public void FolderHelpers_ListAFolderAndTellAMissingOne()
        {
            string file = Path.Combine(mRoot, "f.txt");
            File.WriteAllText(file, "");
            Directory.CreateDirectory(Path.Combine(mRoot, "sub"));
            string missing = Path.Combine(mRoot, "missing");

            // GetFileNames lists files only, as full paths; GetFilePath lists subfolders by name
            // only.
            Assert.Equal(new[] { file }, LogHelper.GetFileNames(mRoot));
            Assert.Equal(new[] { "sub" }, LogHelper.GetFilePath(mRoot));
            Assert.True(LogHelper.IsExistDirectory(mRoot));
            Assert.False(LogHelper.IsExistDirectory(missing));
            // A missing folder gives null here but a FileNotFoundException from GetFileNames.
            Assert.Null(LogHelper.GetFilePath(missing));
            Assert.Throws<FileNotFoundException>(() => LogHelper.GetFileNames(missing));
        }

        /// <summary>
        /// Starts LogHelper in a new AppDomain, with a config file of the given key=value settings
        /// and the current directory set to folder, and keeps its fields in the domain's data.
        /// </summary>
        private static AppDomain StartInFreshDomain(string folder, params string[] settings)
        {
            string config = "<configuration><appSettings>";
            foreach (string setting in settings)
            {
                // Each setting is a key=value pair turned into one appSettings entry.
                string[] pair = setting.Split('=');
                config += "<add key=\"" + pair[0] + "\" value=\"" + pair[1] + "\" />";
            }
            return StartInFreshDomain(folder, config + "</appSettings></configuration>", ReadFields);
        }

        private static AppDomain StartInFreshDomain(string folder, string config, CrossAppDomainDelegate start)
        {
            string configFile = Path.Combine(folder, "test.config");
            File.WriteAllText(configFile, config);
            // The same ApplicationBase lets the new domain load the test and LogHelper assemblies,
            // while its own config file feeds LogHelper's fresh static start-up.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            AppDomain domain = AppDomain.CreateDomain("LogHelperStart" + Guid.NewGuid(), null, setup);
            string previous = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so it is set only for the callback and
            // restored in the finally block.
            Directory.SetCurrentDirectory(folder);
            try
            {
                domain.DoCallBack(start);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
            // The domain is not unloaded, so the test can still read its data.
            return domain;
        }

        private static void ReadFields()
        {
            // SetData stores the new domain's field values; the test reads them back with GetData.
            AppDomain.CurrentDomain.SetData("AllowLog", LogHelper.AllowLog);
            AppDomain.CurrentDomain.SetData("LogRootPath", LogHelper.LogRootPath);
            AppDomain.CurrentDomain.SetData("LogSaveTime", LogHelper.LogSaveTime);
            AppDomain.CurrentDomain.SetData("LogSize", LogHelper.LogSize);
        }

        private static void WriteAfterStart()
        {
            // Runs after LogHelper has started up inside the new domain.
            LogHelper.WriteLog("after", "start-up", ErrLevel.Error);
        }

        private static string DayFolder(string root)
        {
            return DayFolder(root, DateTime.Now);
        }

        private static string DayFolder(string root, DateTime day)
        {
            // Year and month are not zero-padded; only the last part uses yyyyMMdd.
            return Path.Combine(root, "Log", day.Year.ToString(), day.Month.ToString(), day.ToString("yyyyMMdd"));
        }

        private static void MakeFile(string path, long length)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var fs = File.Create(path))
            {
                // SetLength gives the file its exact size without writing any content.
                fs.SetLength(length);
            }
        }

        /// <summary>
        /// Waits up to ten seconds for the file to hold text, and returns its content.
        /// </summary>
        private static string WaitFor(string path, string text)
        {
            string content = "";
            // 200 tries of 50 ms give the ten-second limit.
            for (int i = 0; i < 200 && !content.Contains(text); i++)
            {
                Thread.Sleep(50);
                if (File.Exists(path))
                {
                    // FileShare.ReadWrite lets the file be read while the writer still has it
                    // open.
                    using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        content = reader.ReadToEnd();
                    }
                }
            }
            // Fails the test if the text never arrived in time.
            Assert.Contains(text, content);
            return content;
        }
    }
}
