/*
 * Serves files from an "Assembly" folder beside the running executable, and reads their file
 * version, to callers that may sit in another application domain. The first instance built fixes
 * that folder path in shared static state, and every method then appends a caller-supplied
 * relative name to it. Each request resolves the combined path, rejects anything outside the
 * permitted folder or not present, and returns null in those cases. Version lookups and downloads
 * each hold their own process-local mutex, so calls of one kind run one at a time while the two
 * kinds can overlap.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace Obvotra.Services.AssemblyServices
{
    /// <summary>
    /// Deriving from MarshalByRefObject means a remote caller works through a proxy, so each call
    /// reads files on the side where the object was created.
    /// </summary>
    public class AssemblyManage : MarshalByRefObject
    {
        /// <summary>
        /// Shared by every instance and ends with a backslash, so relative file names are appended
        /// directly to it.
        /// </summary>
        static string m_AssemblyPath = null;
        static string m_RelativePath = "Assembly";
        /// <summary>
        /// These mutexes are unnamed, so they serialize only threads within this process.
        /// </summary>
        static Mutex m_VersionMutex = new Mutex();
        static Mutex m_Mutex = new Mutex();

        public AssemblyManage()
        {
            this.InitAssemblyPath();
        }

        private void InitAssemblyPath()
        {
            // Only the first construction builds the path: an executable at C:\App\app.exe gives
            // "C:\App\Assembly\".
            if (m_AssemblyPath == null)
            {
                System.Text.StringBuilder sbBuilder = new System.Text.StringBuilder();
                sbBuilder.Append(Path.GetDirectoryName(Application.ExecutablePath));
                sbBuilder.Append("\\");
                sbBuilder.Append(m_RelativePath);
                sbBuilder.Append("\\");
                m_AssemblyPath = sbBuilder.ToString();
            }
        }

        /// <summary>
        /// Both paths are normalised first, so ".." segments are resolved before the prefix test:
        /// "C:\App\Assembly\..\app.exe" becomes "C:\App\app.exe" and fails.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string root = Path.GetFullPath(folder);
                // Without the trailing separator, "C:\App\Assembly2\x.dll" would pass for the
                // folder "C:\App\Assembly".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Malformed paths that make GetFullPath throw count as outside.
                return false;
            }
        }

        /// <summary>
        /// 获取客户端路径上指定文件的版本号。
        /// </summary>
        /// <param name="file">远程AssemblyManage类所在域上目录下的文件。
        /// 如"192.168.1.1/Assembly/Client.dll"，则远程
        /// AssemblyManage类所在域在"192.168.1.1/Assembly"下。
        /// 注意是相对路径</param>
        /// <returns>版本号</returns>
        public Version GetAssemblyVersion(string file)
        {
            // The early return below releases the mutex itself because the try/finally only begins
            // after it.
            m_VersionMutex.WaitOne();
            System.Text.StringBuilder sbBuilder = new System.Text.StringBuilder();
            sbBuilder.Append(m_AssemblyPath);
            sbBuilder.Append(file);
            file = sbBuilder.ToString();
            // The name is appended raw, so "Client.dll" becomes "C:\App\Assembly\Client.dll".
            if (!IsInsideFolder(file, m_AssemblyPath) || !File.Exists(file))
            {
                m_VersionMutex.ReleaseMutex();
                return null;
            }

            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                if (info == null)
                    return null;

                return new Version(info.FileVersion);
            }
            finally
            {
                // A file with no version resource throws here; the mutex is released all the same.
                m_VersionMutex.ReleaseMutex();
            }

        }

        /// <summary>
        /// 下载本地上服务端指定文件。
        /// </summary>
        /// <param name="file">本地上服务端指定文件，如"\\Client.dll"</param>
        /// <returns>文件的二进制码</returns>
        public byte[] DownloadFile(string file)
        {
            // This mutex is shared with the other overload, so downloads never run at the same
            // time.
            m_Mutex.WaitOne();
            System.Text.StringBuilder sbBuilder = new System.Text.StringBuilder();
            sbBuilder.Append(m_AssemblyPath);
            sbBuilder.Append(file);
            file = sbBuilder.ToString();
            if (!IsInsideFolder(file, m_AssemblyPath) || File.Exists(file) == false)
            {
                m_Mutex.ReleaseMutex();
                return null;
            }
            FileStream src = null;
            try
            {
                src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The whole file is loaded into one array, with its length cast to int for the
                // read.
                byte[] records = new byte[src.Length];
                src.Read(records, 0, (int)src.Length);
                return records;
            }
            catch (Exception fx)
            {
                // After logging, control passes through the finally and reaches the null return at
                // the end.
                Console.Write(fx.Message);
            }
            finally
            {
                if (src != null)
                {
                    src.Close();
                    src = null;
                }
                m_Mutex.ReleaseMutex();
            }
            return null;
        }

        /// <summary>
        /// 获取远程指定路径上指定文件的二进制码。
        /// </summary>
        /// <param name="file">远程指定路径上指定文件，如"\\Client.dll"。
        /// 注意不是全路径，全路径是如"192.168.1.1/Client.dll"</param>
        /// <param name="relativelyPath">远程路径，如"\Assembly"。
        /// 注意是相对路径</param>
        /// <returns>文件的二进制码</returns>
        public byte[] DownloadFile(string file,string relativelyPath)
        {
            m_Mutex.WaitOne();
            System.Text.StringBuilder sbBuilder = new System.Text.StringBuilder();
            // The relative path should start with a separator: "\Assembly" plus "Client.dll" gives
            // "C:\App\Assembly\Client.dll".
            sbBuilder.Append(Path.GetDirectoryName(Application.ExecutablePath));
            sbBuilder.Append(relativelyPath);
            sbBuilder.Append("\\");
            sbBuilder.Append(file);
            file = sbBuilder.ToString();
            // The root checked here is the executable's own directory, not the relativelyPath
            // folder, so any existing file beneath that directory is returned.
            if (!IsInsideFolder(file, Path.GetDirectoryName(Application.ExecutablePath)) || File.Exists(file) == false)
            {
                m_Mutex.ReleaseMutex();
                return null;
            }
            FileStream src = null;
            try
            {
                src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                byte[] records = new byte[src.Length];
                src.Read(records, 0, (int)src.Length);
                return records;
            }
            catch (Exception fx)
            {
                Console.Write(fx.Message);
            }
            finally
            {
                if (src != null)
                {
                    src.Close();
                    src = null;
                }
                m_Mutex.ReleaseMutex();
            }
            return null;
        }
    }
}
