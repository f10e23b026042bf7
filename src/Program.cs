/*
 * Checks whether the local MSSQLSERVER service is up and brings it to Running, but only on OS
 * versions that pass a version check. Main turns the OS version into a flag, and only a set flag
 * leads to querying the service. A stopped service is started, and a paused one is continued when
 * it allows that. Each is followed by a bounded wait for Running. Every step is appended to a log
 * file through ErrLog, and any exception ends the run with its message printed to the console.
 */
using System;
using System.Text;
using System.ServiceProcess;

namespace ServiceChk
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                ErrLog(string.Format("{0}", "============起動チェック開始"));

                // Stays false unless the version checks below set it, so Vista, older systems and
                // non-NT platforms skip the service work.
                bool CanServiceStart = false;

                System.OperatingSystem os = System.Environment.OSVersion;
                if (os.Platform == System.PlatformID.Win32NT)
                {
                    // Major 6 covers several releases, so the minor number splits them: 6.1 and
                    // above set the flag, 6.0 does not.
                    if (os.Version.Major == 6)
                    {
                        if (1 <= os.Version.Minor)
                        {
                            CanServiceStart = true;   //サービスが開始できるのをマーク。
                            System.Console.WriteLine("OSは、Windows 7以降です。");
                            ErrLog(string.Format("{0}", "OSは、Windows 7以降です。"));
                        }
                        else
                        {
                            System.Console.WriteLine("OSは、Windows Vistaです。チェックはしません。");
                            ErrLog(string.Format("{0}", "OSは、Windows Vistaです。チェックはしません。"));
                        }
                    }
                    else if (6 < os.Version.Major)
                    {
                        // Any major above 6, such as 10.0, sets the flag without looking at the
                        // minor number.
                        CanServiceStart = true;   //サービスが開始できるのをマーク。
                        System.Console.WriteLine("OSは、Windows 10以降です。");
                        ErrLog(string.Format("{0}", "OSは、Windows 10以降です。"));
                    }
                    else
                    {
                        System.Console.WriteLine("OSは、Windows 7より前です。チェックはしません。");
                        ErrLog(string.Format("{0}", "OSは、Windows 7より前です。チェックはしません。"));
                    }
                }
                else
                {
                    ErrLog(string.Format("{0}", "Windows NTではない"));
                }

                if (CanServiceStart)
                {
                    string ServiceName = "MSSQLSERVER";
                    string MachineName = ".";
                    // "." names the local machine, and an unknown service name surfaces as
                    // InvalidOperationException when Status is read.
                    ServiceController sc = new ServiceController(ServiceName, MachineName);
                    ServiceControllerStatus CurrentStatus = sc.Status;

                    System.Console.WriteLine(string.Format("Service=\"{0}\" Current Stat={1}", ServiceName, CurrentStatus.ToString()));
                    ErrLog(string.Format("Service=\"{0}\" Current Stat={1}しています。", ServiceName, CurrentStatus.ToString()));
                    // Running needs no action, and pending states such as StartPending fall
                    // through the switch untouched.
                    switch (CurrentStatus)
                    {
                        case ServiceControllerStatus.Stopped:
                            sc.Start();
                            // WaitForStatus waits a minute at most for the service to report Running;
                            // past that its timeout exception ends the check.
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                            System.Console.WriteLine(string.Format("Service=\"{0}\" Changed Stat={1}", ServiceName, sc.Status.ToString()));
                            // Logs "Running" as fixed text because WaitForStatus returns only once
                            // that status was reached.
                            ErrLog(string.Format("Service=\"{0}\" Changed Stat={1}しました。", ServiceName, "Running"));
                            break;
                        case ServiceControllerStatus.Running:
                            break;
                        case ServiceControllerStatus.Paused:
                            // A paused service that cannot be continued stays paused, with no log
                            // line.
                            if (sc.CanPauseAndContinue)
                            {
                                sc.Continue();
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                                System.Console.WriteLine(string.Format("Service=\"{0}\" Changed Stat={1}", ServiceName, sc.Status.ToString()));
                                ErrLog(string.Format("Service=\"{0}\" Changed Stat={1}しました。", ServiceName, "Running"));
                            }
                            break;
                    }
                }

                // Reached only when nothing above threw, so a log without this end marker shows a
                // run cut short.
                ErrLog(string.Format("{0}", "============起動チェック終了"));
            }
            catch (System.InvalidOperationException ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        private static void ErrLog(string ErrMsg)
        {
            // 現在時刻付与
            ErrMsg = DateTime.Now.ToString("yyyy年M月dd日 HH:mm:ss - ") + ErrMsg;

            // 文字コードの指定
            Encoding enc = Encoding.GetEncoding("Shift_JIS");

            // 書き込むファイル名を指定
            string filename = @"C:\front\astaff2\Err.log";

            // 追記モードで開く
            System.IO.StreamWriter sw =
                new System.IO.StreamWriter(filename, true, enc);

            // メッセージを書き込んで閉じる
            sw.WriteLine(ErrMsg);
            // Closing after each line writes it out, so earlier entries remain even if a later
            // step throws.
            sw.Close();
        }
    }
}
