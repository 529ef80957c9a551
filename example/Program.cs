using System;
using System.Threading;
using Common.Log;

namespace Example
{
    /// <summary>
    /// Writes a few messages through both WriteLog overloads and prints where they went.
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            LogHelper.WriteLog("Start", "the example is running", ErrLevel.Info);
            LogHelper.WriteLog(new MsgInfo { Caption = "Gamma", Content = "calibration drifted", ErrLevel = ErrLevel.Warn, FileNamePath = PathEnum.GammaCalibration });
            LogHelper.WriteLog(new MsgInfo { Caption = "Other", Content = "a message with no category", FileNamePath = PathEnum.Unknown });

            // The messages are written by a background thread.
            Thread.Sleep(1000);
            Console.WriteLine("Logs written under: " + LogHelper.LogRootPath);
        }
    }
}
