/*
 * Shows extraction progress while a background thread applies the pending update packages.
 * Window_Loaded starts ExtractZip once. It collects the Data packages newer than
 * App.GetCurVersion, sorts them oldest first and passes each to UnZipFile, which writes into the
 * exe's folder. Each package that extracts is deleted, the last version reached goes to
 * Setting\version.txt, and App.RunKIIIKHQ restarts the client. UnZipFile reports each entry in
 * txtInfo through SetInfo, which hands the update to the UI thread, and it writes nothing that
 * IsInsideFolder places outside the target folder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace AutoUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays non-null once set, so a second Loaded event does not start a second extraction.
        /// </summary>
        private Thread extractThread = null;
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (extractThread == null)
            {
                extractThread = new Thread(ExtractZip);
                // A background thread does not keep the process alive after the application shuts
                // down.
                extractThread.IsBackground = true;
                extractThread.Start();
            }
        }

        /// <summary>
        /// 遍历所有的zip压缩包，如果压缩包的版本号大于当前版本号的话，就进行解压
        /// </summary>
        private void ExtractZip()
        {
            string curPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string ZipFilePath = curPath + "\\Data";
            if (Directory.Exists(ZipFilePath))
            {
                string[] files = Directory.GetFiles(ZipFilePath);
                // Stays "" when no package extracts, and then version.txt is left alone.
                string newVersion = "";
                List<Version> versions = new List<Version>();
                Version curVersion = App.GetCurVersion();
                foreach (string file in files)
                {
                    Version ver = App.GetVersion(file);
                    //如果版本号大于当前版本号然后进行解压
                    if (ver != null && App.CompareId(ver, curVersion) == 1)
                    {
                        versions.Add(ver);//添加满足条件的版本号
                    }
                }
                // Packages are handled from the oldest to the newest. newVersion ends as the version
                // of the last one extracted in full; one that fails stays in Data with all newer
                // ones, to be tried again at the next start.
                versions.Sort(App.CompareId);
                foreach (Version v in versions)
                {
                    // The path is rebuilt from the parsed version, not taken from the file list.
                    string file = ZipFilePath + "\\" + "TALBEVIO_" + v.ToString() + ".zip";
                    string result = UnZipFile(file, curPath);
                    // UnZipFile returns "" on failure; the break leaves this package and all newer
                    // ones in Data.
                    if (result != "")
                    {
                        newVersion = result;
                    }
                    else
                    {
                        break;
                    }

                    try
                    {
                        // A failed delete is only logged. version.txt still records the newer
                        // version, so at the next start this package no longer counts as newer.
                        File.Delete(file);
                    }
                    catch (Exception e1)
                    {
                        App.Log("删除失败:" + e1.Message);
                    }
                }
                //回写版本号
                if (newVersion != "")
                {
                    WriteBackCurVersion(newVersion);
                }
            }
            // Runs on every path, including when Data does not exist.
            App.RunKIIIKHQ();
        }
        /// <summary>
        /// 回写最新版本号到配置文件
        /// </summary>
        /// <param name="ver"></param>
        private void WriteBackCurVersion(string ver)
        {
            if (ver == "")
            {
                return;
            }
            string curPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // FileMode.Create replaces the whole file, and the Setting folder must already exist.
            string fileName = curPath + "\\Setting\\version.txt";

            int index = 0;
            // Up to five attempts with no pause between them; after five failures it gives up with
            // nothing but the log entries.
            while (index < 5)
            {
                try
                {
                    FileStream fs = new FileStream(fileName, FileMode.Create);
                    // Written without a line break; GetCurVersion's ReadLine still reads it back
                    // as one line.
                    Byte[] data = Encoding.Default.GetBytes(ver);
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                }
                catch (Exception)
                {
                    App.Log("写回版本文件时错误");
                    index++;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Appends a line to txtInfo from any thread. Invoke makes the extraction thread wait until
        /// the text is shown.
        /// </summary>
        private void SetInfo(String text)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        // A separator is added only when there is already text, so the box does
                        // not start with an empty line.
                        if (txtInfo.Text != "")
                        {
                            txtInfo.Text += "\n";
                        }
                        txtInfo.Text += text;
                        txtInfo.ScrollToEnd();
                    }
                ));
            }
        }

        /// <summary>
        /// 从配置文件读取当前的版本号,如果没有则读取系统的DLL版本号
        /// </summary>
        /// <returns></returns>
        private string GetCurVersion()
        {
            // Follows the same rules as App.GetCurVersion but returns the text: the raw line from
            // version.txt or the DLL's FileVersion string.
            string curPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(curPath + "\\SingleLogin.dll");
            string fileName = curPath + "\\Setting\\version.txt";
            if (!File.Exists(fileName))
            {
                return versionInfo.FileVersion;
            }
            FileStream fs = new FileStream(fileName, FileMode.Open);
            StreamReader sr = new StreamReader(fs);
            String ver = sr.ReadLine();
            sr.Close();
            fs.Close();
            if (ver == null)
            {
                return versionInfo.FileVersion;
            }
            String[] vv = ver.Split('.');
            if (vv.Length != 4)
            {
                return versionInfo.FileVersion;
            }
            foreach (String v in vv)
            {
                int temp = 0;
                if (!int.TryParse(v, out temp))
                {
                    return versionInfo.FileVersion;
                }
                if (temp < 0)
                {
                    return versionInfo.FileVersion;
                }
            }
            return ver;
        }

        /// <summary>
        /// 解压指定的文件
        /// </summary>
        /// <param name="file"></param>
        /// <param name="target"></param>
        private string UnZipFile(string file, string target)
        {
            // Returns the package's version text when it is extracted, or "" when it is skipped or
            // fails.
            string fileName = System.IO.Path.GetFileName(file);
            if (!fileName.StartsWith("TALBEVIO"))
            {
                return "";
            }
            // The split is on the whole path, so an underscore anywhere in it passes this check.
            String[] ss = file.Split('_');
            if (ss.Length == 1)
            {
                return "";
            }

            // Takes the text after the last underscore, minus ".zip":
            // "...\Data\TALBEVIO_3.2.1.zip" gives "3.2.1".
            string fileVer = file.Substring(file.LastIndexOf('_') + 1);
            fileVer = fileVer.Replace(".zip", "");
            string curVer = GetCurVersion();
            App.Log("当前的版本号为:" + curVer);
            // A package is skipped only when the current version is strictly greater; an equal
            // version is extracted again.
            if (App.CompareId(Version.Parse(curVer), Version.Parse(fileVer)) == 1)
            {
                App.Log("当前的版本号大于" + fileVer + ",返回");
                return "";
            }
            App.Log("解压文件:" + file);
            ZipInputStream s = null;
            try
            {
                s = new ZipInputStream(File.OpenRead(file));
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // GetFileName is empty for entries ending in "/", which the directory branch
                    // below handles.
                    string tempfileName = System.IO.Path.GetFileName(theEntry.Name);

                    App.Log("开始解压内容:" + tempfileName);
                    SetInfo("解压文件:" + tempfileName);

                    if (tempfileName != String.Empty)
                    {
                        FileStream streamWriter = null;

                        string copyPath = "";
                        // Only the updater's own exe and pdb at the archive root (any case) are
                        // redirected into Data, because the running file cannot be overwritten.
                        if (theEntry.Name.ToLower().Equals("autoupdater.exe") || theEntry.Name.ToLower().Equals("autoupdater.pdb"))
                        {
                            App.Log("由于无法解压文件" + theEntry.Name + "，所以将该文件解压到Data目录下，启动后再复制");
                            copyPath = "Data\\";
                        }

                        string fileNameToWrite = target + "\\" + copyPath + theEntry.Name;
                        // Entries whose resolved path leaves the target folder, such as
                        // "..\x.dll", are skipped and nothing is written for them.
                        if (!IsInsideFolder(target, fileNameToWrite))
                        {
                            App.Log("跳过位于目标目录之外的内容:" + theEntry.Name);
                            continue;
                        }
                        App.Log("待解压到的文件为:" + tempfileName);
                        int index = 0;
                        // Up to ten attempts 500 ms apart, about five seconds, for a file that is
                        // still locked.
                        while (index < 10)
                        {
                            try
                            {
                                // File.Create needs the parent directory to exist, and an archive
                                // need not hold a directory entry for each subfolder.
                                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileNameToWrite));
                                streamWriter = File.Create(fileNameToWrite);
                                break;
                            }
                            catch (Exception ee)
                            {
                                App.Log("exception 解压文件" + fileNameToWrite + "时发生错误:" + ee.Message);
                                index++;
                                App.Log("index=" + index + " 睡眠500毫秒");
                                Thread.Sleep(500);
                            }
                        }

                        // If every attempt failed, streamWriter is null. The entry's data is read
                        // and dropped, and the package still counts as extracted.
                        int size = 2048;
                        byte[] data = new byte[2048];
                        while (true)
                        {
                            // Read returns 0 at the end of the current entry, not the end of the
                            // archive.
                            size = s.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                if (streamWriter != null)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        if (streamWriter != null)
                        {
                            streamWriter.Close();
                            App.Log("成功解压内容:" + tempfileName);
                        }
                    }
                    else if (theEntry.Name.EndsWith("/"))//如果文件是一个目录
                    {
                        // The doubled separator is resolved by GetFullPath inside IsInsideFolder
                        // before the check.
                        string directoryPath = target + "//" + theEntry.Name;
                        if (!IsInsideFolder(target, directoryPath))
                        {
                            App.Log("跳过位于目标目录之外的目录:" + theEntry.Name);
                            continue;
                        }
                        if (!Directory.Exists(directoryPath))
                        {
                            //创建这个目录
                            Directory.CreateDirectory(directoryPath);
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                // Any failure ends this archive and returns "", so the caller keeps the package
                // and does not record its version.
                App.Log("解压失败:" + ee.Message);
                fileVer = "";
            }
            // Runs after success and after failure, so the archive is closed before the caller
            // tries to delete it.
            if (s != null)
            {
                s.Close();
            }
            return fileVer;
        }

        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Both paths are made full first, so ".." segments are resolved before the prefix
            // test.
            try
            {
                string root = System.IO.Path.GetFullPath(baseFolder);
                // The trailing separator keeps a sibling such as "C:\app2\x" from matching the
                // root "C:\app".
                if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    root += System.IO.Path.DirectorySeparatorChar;
                }
                string full = System.IO.Path.GetFullPath(path);
                // The comparison ignores case, in line with Windows paths.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path GetFullPath cannot handle counts as outside, so its entry is skipped.
                return false;
            }
        }

    }

}
