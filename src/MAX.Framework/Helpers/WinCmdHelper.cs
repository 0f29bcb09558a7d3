/*
 * Runs shell commands through "cmd /c" and finds or ends processes by name, optionally narrowed to
 * one executable path. ExcuteDosCommand gathers standard output and error through event handlers
 * and turns them into a Result. CheckProcessExists and KillProcessExists both compare paths
 * through GetFileName. That method yields null for processes it cannot read, so those never match
 * a given path.
 */
using MAX.Core.Commons;
using System.Diagnostics;
using System.Text;

namespace MAX.Framework.Helpers;
public class WinCmdHelper
{
    /// <summary>
    /// 执行 Dos 命令
    /// </summary>
    public static Result ExcuteDosCommand(string cmd, string workdir, bool isShowCmdWindow = false, bool isWaitForExit = false, bool isCloseCmdProcess = true)
    {
        // Success is set only when the call waited for exit and nothing was written to standard
        // error, and Data then holds the standard output.
        Result result = new Result();
        try
        {
            var errString = new StringBuilder();
            var outString = new StringBuilder();
            Process process = new Process();
            process.StartInfo.FileName = "cmd";
            process.StartInfo.WorkingDirectory = workdir;
            process.StartInfo.Arguments = "/c " + cmd; // 命令执行参数
            process.StartInfo.StandardOutputEncoding = Encoding.UTF8; // 标准输出编码
            process.StartInfo.StandardErrorEncoding = Encoding.UTF8; // 标准错误编码
            process.StartInfo.UseShellExecute = false; // 关闭shell的使用
            process.StartInfo.RedirectStandardOutput = true; // 重定向标准输出
            process.StartInfo.RedirectStandardError = true; // 重定向标准错误
            process.StartInfo.CreateNoWindow = !isShowCmdWindow; // 不显示程序窗口
            // Empty lines are dropped, so blank lines in the command's output do not appear in
            // Data.
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    outString.AppendLine(e.Data);
                }
            };
            process.ErrorDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    errString.AppendLine(e.Data); ;
                }
            };
            process.Start(); // 启动程序
            // Asynchronous reading can only begin after Start, and it must begin for the two
            // handlers above to receive any data.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Without waiting, output is still arriving asynchronously, so no result is claimed
            // below.
            if (isWaitForExit)
            {
                // The overload without a timeout also waits for the redirected streams to finish,
                // so both builders are complete once it returns.
                process.WaitForExit();
            }
            if (isCloseCmdProcess)
            {
                // Close releases this object's handle and does not stop a command that is still
                // running.
                process.Close();
            }

            // The exit code is never read. A command counts as successful when it wrote nothing to
            // standard error, whatever code it returned.
            if (!isWaitForExit)
            {
                result.Msg = "未等待命令执行完成，无法确认执行结果";
            }
            else if (errString.Length <= 0)
            {
                result.Success = true;
                result.Data = outString.ToString();
            }

            Console.WriteLine(string.Format("成功执行Dos命令[{0}]!", cmd));
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine("执行命令失败，请检查输入的命令是否正确:" + ex.Message, ex);
            result.Msg = ex.Message;
        }
        return result;
    }
    /// <summary>
    /// 检查进程是否存在
    /// </summary>
    /// <param name="processName">进程名</param>
    /// <param name="processFileName">进程文件路径</param>
    /// <returns>存在返回true，否则返回flase</returns>
    public static bool CheckProcessExists(string processName, string processFileName)
    {
        // Names are given without the ".exe" extension, for example "notepad".
        Process[] process = Process.GetProcessesByName(processName);
        foreach (Process p in process)
        {
            // With an empty path, the first process found by that name is enough. Otherwise the
            // path must equal the main module's file name exactly, as an ordinal string
            // comparison.
            if (!string.IsNullOrEmpty(processFileName))
                if (processFileName == GetFileName(p))
                    return true;
                else
                    continue;
            else
                return true;
        }
        return false;
    }

    /// <summary>
    /// 根据进程名和文件路径结束进程
    /// </summary>
    /// <param name="processName">进程名</param>
    /// <param name="processFileName">进程文件路径</param>
    public static bool KillProcessExists(string processName, string processFileName)
    {
        // Returns true even when no process matched. It returns false only on an exception, and
        // processes killed before that point stay ended.
        try
        {
            Process[] process = Process.GetProcessesByName(processName);
            foreach (Process p in process)
            {
                if (!string.IsNullOrEmpty(processFileName))
                {
                    // Processes that cannot be inspected (another account's or a system process)
                    // give no path and are skipped.
                    if (processFileName == GetFileName(p))
                    {
                        // Kill ends only this process, not any child processes it started.
                        p.Kill();
                        p.Close();
                    }
                }
                else
                {
                    p.Kill();
                    p.Close();
                }
            }
            Console.WriteLine(string.Format("成功结束[{0}]进程!", processName));
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("结束指定的Widnows进程异常:" + ex.Message, ex);
            return false;
        }
    }

    /// <summary>
    /// 读取进程主模块路径；无权访问或已退出的进程返回 null
    /// </summary>
    private static string? GetFileName(Process p)
    {
        // Exceptions of any other type propagate. In KillProcessExists such an exception ends the
        // loop and the method returns false.
        try { return p.MainModule?.FileName; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
    }
}
