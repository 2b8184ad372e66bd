/*
 * Registers, queries and removes a per-user logon scheduled task that starts the installed
 * executable with the tray argument, driving schtasks.exe and checking its exit code. Enable
 * builds the task XML, writes it to a temporary file and imports it with /Create /F, which
 * replaces any existing task of the same name.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace RDPGuard
{
    // the tray must start elevated at logon on the interactive desktop without a UAC prompt,
    // so a scheduled task with the highest available run level is used
    static class TrayAutostart
    {
        /// <summary>
        /// The user name is part of the task name, so each Windows user gets a separate task.
        /// </summary>
        static string TaskName { get { return "RDPGuard Tray - " + Environment.UserName; } }

        public static bool IsEnabled()
        {
            string o;
            // A zero exit code from /Query is taken to mean the task exists.
            return Util.Exec("schtasks.exe", "/Query /TN \"" + TaskName + "\"", out o) == 0;
        }

        public static void Enable()
        {
            if (!File.Exists(Paths.Exe)) throw new Exception("请先安装服务");
            // The account name and the path are XML-escaped before they are spliced into the task
            // definition.
            var user = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
            // In the template, the logon trigger waits 5 seconds, IgnoreNew skips a start while
            // one copy runs, and PT0S removes the run-time limit.
            var xml = @"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Description>登录时在任务栏托盘显示 RDPGuard</Description></RegistrationInfo>
  <Triggers>
    <LogonTrigger><Enabled>true</Enabled><UserId>" + user + @"</UserId><Delay>PT5S</Delay></LogonTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author""><UserId>" + user + @"</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context=""Author"">
    <Exec><Command>" + SecurityElement.Escape(Paths.Exe) + @"</Command><Arguments>tray</Arguments></Exec>
  </Actions>
</Task>";
            var xmlFile = Path.Combine(Path.GetTempPath(), "rdpguard-tray-task.xml");
            // Encoding.Unicode writes UTF-16 to match the encoding declared in the XML header. The
            // file is deleted in finally whether or not creation succeeds.
            File.WriteAllText(xmlFile, xml, Encoding.Unicode);
            try
            {
                string o;
                if (Util.Exec("schtasks.exe", "/Create /F /TN \"" + TaskName + "\" /XML \"" + xmlFile + "\"", out o) != 0)
                    throw new Exception("创建计划任务失败: " + o);
            }
            finally { File.Delete(xmlFile); }
        }

        public static void Disable()
        {
            // A task that doesn't exist is not treated as an error.
            if (!IsEnabled()) return;
            string o;
            if (Util.Exec("schtasks.exe", "/Delete /F /TN \"" + TaskName + "\"", out o) != 0)
                throw new Exception("删除计划任务失败: " + o);
        }
    }
}
