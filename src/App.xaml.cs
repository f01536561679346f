/*
 * Starts the updater and decides whether it has packages to apply. The constructor sends all
 * Console output to a new file in the exe's log folder, which is where Log writes, and it logs
 * unhandled exceptions. Application_Startup stops without write access or when another process of
 * the same name is running. It then looks in Data for packages whose file-name version, read by
 * GetVersion and compared with CompareId, is newer than the installed version from GetCurVersion.
 * If one is found MainWindow opens to extract them; otherwise RunKIIIKHQ waits for the client
 * executable to be free, shuts this application down and starts it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace AutoUpdater
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Value _lopen returns when the open fails; it is compared by handle value.
        /// </summary>
        public static readonly IntPtr HFILE_ERROR = new IntPtr(-1);
        /// <summary>
        /// Read/write access that denies nothing to other openers, so the open fails only when
        /// another holder blocks this access or when the file cannot be opened at all.
        /// </summary>
        public const int OF_READWRITE = 2;
        public const int OF_SHARE_DENY_NONE = 0x40;

        [DllImport("kernel32.dll")]
        public static extern IntPtr _lopen(string lpPathName, int iReadWrite);
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Sets up logging before anything else runs, so every later Log call reaches the file.
        /// </summary>
        public App()
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + @"log\";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // The name has one-second resolution, so two starts in the same second give the
                // same name; the fallback then drops the au_ prefix and adds _1.
                string fileName = path + @"au_" + DateTime.Now.ToString("yyyyMMdd HHmmss") + ".txt";
                if (File.Exists(fileName))//如果同名文件已经存在
                {
                    fileName = path + DateTime.Now.ToString("yyyyMMdd HHmmss") + "_1.txt";
                }
                // FileMode.Create overwrites an existing file, and AutoFlush pushes each line to
                // disk as it is written, so the log survives an abrupt exit.
                FileStream fileStream = new FileStream(fileName, FileMode.Create);
                var stream = new StreamWriter(fileStream, Encoding.Default) { AutoFlush = true };
                // From here on, Console.WriteLine in Log writes to this file and not to the
                // default console output.
                Console.SetOut(stream);
                Log("程序启动");
            }
            catch (Exception ee)
            {
                // If setting up the file failed, this entry goes to whatever Console output was in
                // place before.
                Log("exception:" + ee.Message);
            }

            // The handler only records the exception; it does not keep the process from ending.
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs ex)
        {
            Log("未处理的Exception:" + ex.ExceptionObject);
        }

        /// <summary>
        /// Returns false only on Windows 6.0 or later, when the exe's folder begins with the
        /// ProgramFiles path and the user is not in the Administrator role; every other case
        /// returns true.
        /// </summary>
        private bool HasWritePrevilege()
        {
            Version sysVer = System.Environment.OSVersion.Version;
            //只有在vista以上的系统，才进行权限判断
            if (sysVer.Major < 6)
            {
                return true;
            }
            string curPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string pFile = Environment.GetEnvironmentVariable("ProgramFiles");
            // IndexOf(string) is case- and culture-sensitive, so the folder must begin with the
            // exact text of the variable.
            if (curPath.IndexOf(pFile) == 0)
            {
                System.Security.Principal.WindowsIdentity current = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal windowsPrincipal = new System.Security.Principal.WindowsPrincipal(current);
                if (windowsPrincipal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// 判断某个文件是否被占用.true:被占用
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool IsFileInUse(String fileName)
        {
            Log("开始判断文件:" + fileName + "是否被占用");
            if (!File.Exists(fileName))
            {
                Log("文件不存在，未被占用");
                return false;
            }
            // Any failure of _lopen is reported as "in use", whatever its cause.
            IntPtr vHandle = _lopen(fileName, OF_READWRITE | OF_SHARE_DENY_NONE);
            bool used = false;
            if (vHandle == HFILE_ERROR)
            {
                Log("文件被占用");
                used = true;
            }
            CloseHandle(vHandle);
            return used;
        }

        /// <summary>
        /// 启动KIIIHQ程序
        /// </summary>
        public static void RunKIIIKHQ()
        {
            // With no current Application nothing happens, and the client is not started.
            if (Application.Current != null)
            {
                // Invoke runs the lambda on the UI thread and blocks the caller until it ends.
                // Called from MainWindow's worker thread, that thread waits, and the sleeps below
                // block the UI thread.
                Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        String clientFileName = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\BrarozaHQLoader.exe";
                        int counter = 0;
                        // At most five waits of 500 ms, then one final check, about 2.5 seconds in
                        // all, on the client in the exe's own folder.
                        for (; IsFileInUse(clientFileName) && counter < 5; counter++)
                        {
                            Log("文件KiiikHQLoader.exe被占用，等待500毫秒 counter=" + counter);
                            Thread.Sleep(500);
                        }
                        // The check after the loop decides the outcome: still busy means a message
                        // box and a shutdown without starting the client.
                        if (IsFileInUse(clientFileName))
                        {
                            Log("等待了很久，文件还是被占用");
                            MessageBox.Show("无法重启程序，请手动重启!");
                            Application.Current.Shutdown();
                            return;
                        }
                        // Shutdown is requested before the client is started.
                        Application.Current.Shutdown();
                        string curPath = Process.GetCurrentProcess().MainModule.FileName;
                        // Cutting at the last backslash gives the same folder as clientFileName,
                        // so the file checked and the file started are the same.
                        curPath = curPath.Remove(curPath.LastIndexOf('\\'));
                        curPath += "\\BrarozaHQLoader.exe";
                        Log("启动新的程序:" + curPath);
                        Process.Start(curPath);
                    }
                ));
            }
        }

        /// <summary>
        /// The order is privilege check, then single-instance check, then the update check; each
        /// failure shows a message and shuts down.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (!this.HasWritePrevilege())
            {
                MessageBox.Show("请使用管理员权限打开程序。");
                Application.Current.Shutdown();
                return;
            }
            Process procCurrent = System.Diagnostics.Process.GetCurrentProcess();
            // Matching is by process name only, so a process from another folder with the same exe
            // name also blocks startup.
            Process[] processes = System.Diagnostics.Process.GetProcessesByName(procCurrent.ProcessName);
            foreach (var process in processes)
            {
                if (process.Id != procCurrent.Id)
                {
                    MessageBox.Show("您的程序已经启动。");
                    Application.Current.Shutdown();
                    return;
                }
            }
            if (NeedExtractZip())
            {
                // Setting StartupUri here makes WPF open MainWindow after Startup; in the other
                // branch no window is opened and RunKIIIKHQ ends the application.
                Application.Current.StartupUri = new Uri("AutoUpdater;component/MainWindow.xaml", UriKind.RelativeOrAbsolute);
            }
            else
            {
                RunKIIIKHQ();
            }
        }

        /// <summary>
        /// 判断是否存在需要解压的zip文件,存在的话,返回true
        /// </summary>
        /// <returns></returns>
        private bool NeedExtractZip()
        {
            // Returns true on the first package that is newer than the current version. Files with
            // other names are skipped because GetVersion returns null for them.
            string curPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string ZipFilePath = curPath + "\\Data";
            if (!Directory.Exists(ZipFilePath))
            {
                return false;
            }
            string[] files = Directory.GetFiles(ZipFilePath);
            Version curVersion = GetCurVersion();
            Log("当前版本号为:" + curVersion);
            foreach (string file in files)
            {
                Log("文件名为:" + file);
                Version ver = GetVersion(file);
                if (ver != null)
                {
                    Log("发现版本号更新包:" + ver + " 当前版本号:" + curVersion);
                    if (CompareId(ver, curVersion) == 1)
                    {
                        Log("需要更新");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 比较两个版本号的大小
        /// </summary>
        /// <param name="o1"></param>
        /// <param name="o2"></param>
        /// <returns>o1比o2大,返回1;o1比o2小,返回-1;相等返回0</returns>
        public static int CompareId(Version o1, Version o2)
        {
            // Works on the text of Version.ToString, which has two to four parts.
            String[] s1 = o1.ToString().Split('.');
            String[] s2 = o2.ToString().Split('.');
            // len is the larger part count, so the loop reaches the first part one version lacks.
            int len = s1.Length;
            if (len < s2.Length)
            {
                len = s2.Length;
            }
            for (int i = 0; i < len; i++)
            {
                if (s1.Length <= i && s2.Length <= i)
                {
                    return 0;
                }
                // If all shared parts are equal, the version with fewer parts is smaller: 1.2
                // against 1.2.0 gives s1 two parts, s2 three, len 3, and at i = 2 it returns -1.
                if (s1.Length <= i)
                {
                    return -1;
                }
                if (s2.Length <= i)
                {
                    return 1;
                }
                Int32 n1 = 0, n2 = 0;
                String str1 = s1[i];
                String str2 = s2[i];

                // The shorter part is padded on the left with zeros, so parts compare by their
                // numeric value: "2" against "10" compares 02 with 10 and returns -1.
                while (str1.Length < str2.Length)
                {
                    str1 = "0" + str1;
                }
                while (str1.Length > str2.Length)
                {
                    str2 = "0" + str2;
                }
                // The parts come from a Version, so they are non-negative integers and parse.
                Int32.TryParse(str1, out n1);
                Int32.TryParse(str2, out n2);
                if (n1 != n2)
                {
                    // Callers in both files act only on a result equal to 1.
                    return n1.CompareTo(n2);
                }
            }
            return 0;
        }

        /// <summary>
        /// 获得指定文件的版本号
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static Version GetVersion(string file)
        {
            // Only the file name counts; the folder is ignored.
            string fileName = System.IO.Path.GetFileName(file);
            // The match is case-sensitive. Version.TryParse accepts two to four parts, so
            // "TALBEVIO_3.1.zip" gives 3.1.
            if (fileName.StartsWith("TALBEVIO_") && fileName.EndsWith(".zip"))
            {
                // Strips the prefix and the ".zip" suffix; a middle that Version.TryParse rejects,
                // such as "beta", makes the method return null.
                String version = fileName.Substring("TALBEVIO_".Length);
                version = version.Substring(0, version.Length - ".zip".Length);
                Version ver = null;
                if (Version.TryParse(version, out ver))
                {
                    return ver;
                }
            }
            return null;
        }

        /// <summary>
        /// 从配置文件读取当前的版本号,如果没有则读取系统的DLL版本号
        /// </summary>
        /// <returns></returns>
        public static Version GetCurVersion()
        {
            string curPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // This is read before version.txt is checked. FileVersionInfo.GetVersionInfo throws
            // FileNotFoundException when the DLL is missing, even if version.txt is valid.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(curPath + "\\SingleLogin.dll");
            string fileName = curPath + "\\Setting\\version.txt";
            if (!File.Exists(fileName))
            {
                return Version.Parse(versionInfo.FileVersion);
            }
            FileStream fs = new FileStream(fileName, FileMode.Open);
            StreamReader sr = new StreamReader(fs);
            // Only the first line is used; an empty file makes ReadLine return null.
            String ver = sr.ReadLine();
            sr.Close();
            fs.Close();
            if (ver == null)
            {
                return Version.Parse(versionInfo.FileVersion);
            }
            String[] vv = ver.Split('.');
            if (vv.Length != 4)
            {
                return Version.Parse(versionInfo.FileVersion);
            }
            foreach (String v in vv)
            {
                int temp = 0;
                if (!int.TryParse(v, out temp))
                {
                    return Version.Parse(versionInfo.FileVersion);
                }
                if (temp < 0)
                {
                    return Version.Parse(versionInfo.FileVersion);
                }
            }
            return Version.Parse(ver);
        }

        /// <summary>
        /// 日志类
        /// </summary>
        /// <param name="content"></param>
        public static void Log(string content)
        {
            //// 0: 本函数
            //// 1: 调用处
            System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(true);
            // Frame 0 is Log itself and frame 1 is its caller, so each entry names the calling
            // method's declaring type and method.
            StackFrame sFrame = trace.GetFrame(1);
            System.Reflection.MethodBase theMethod = sFrame.GetMethod();
            string currClsName = String.Format("{0}.{1}", theMethod.DeclaringType.ToString(), theMethod.Name);

            string date = DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff");
            string threadId = Thread.CurrentThread.ManagedThreadId.ToString();
            try
            {
                // Each entry is [time to milliseconds][managed thread id][thread
                // priority][Type.Method] and a tab before the text, and a blank line follows it.
                Console.WriteLine("[" + date + "][" + threadId + "][" + Thread.CurrentThread.Priority.ToString() + "][" + currClsName + "]\t" + content);
                Console.WriteLine("");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
