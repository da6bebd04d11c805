/*
 * Starts one command under given Windows credentials and reports through the process exit code.
 * Main reads the user name, password, domain and command, and takes the password from decrypt
 * unless a fifth argument is present. It then runs the command through cmd.exe /C, or through
 * control.exe when it names the firewall applet. Some shell items run under the caller's own
 * account. Any exception ends the run silently.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Management;
using System.Runtime.InteropServices;
using System.IO;

namespace rdsrunasuser
{
  class LaunchUserProcess
  {
    // Known process
    public  const string QL_ControlPanel = "control.exe";
    public  const string QL_Explorer = "explorer.exe";
    public  const string QL_AddOrRemove = "appwiz.cpl";
    public  const string QL_Firewall = "firewall.cpl";
    public  const string QL_DisplaySettings = "desk.cpl";
    /// <summary>
    /// Begins with a backslash because it is appended straight to the system folder path, which has
    /// no trailing separator.
    /// </summary>
    public  const string QL_CMD_PATH = @"\cmd.exe";
    public  const string QL_NSLOOKUP = "Nslookup.exe";
    public  const string QL_SAGERUN = "sagerun";
    public  const string QL_SAGESET = "sageset";

    // For CMD Batch run adjustment
    public  const string QL_SAGERUN_CMD = "cleanmgr.exe /sagerun:1000";
    public  const string QL_SAGESET_CMD = "cleanmgr.exe /sageset:1000";

    // Local Security Policy Snapin
    public const string QL_SECPOL = "secpol.msc";


  [DllImport("ClientAuthHandler.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi , EntryPoint="decryptWithMasterKey")]
  public static extern IntPtr decryptWithMasterKey([MarshalAs(UnmanagedType.LPStr)]string srcStr);
  /// <summary>
  /// Copies the ANSI string at the pointer that the native export returns.
  /// </summary>
  public static string decrypt(string str)
  {
   return Marshal.PtrToStringAnsi(decryptWithMasterKey(str));
  }
  

  /// <summary>
  /// Kills a process and its children.
  /// </summary>
  /// <param name="pid">process identifier</param>
  private static void KillProcessAndChildren(int pid) 
  {
    ManagementObjectSearcher searcher = 
      new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID="+pid.ToString()); 

    ManagementObjectCollection moc = searcher.Get(); 
    foreach (ManagementObject mo in moc) 
    { 
      KillProcessAndChildren(Convert.ToInt32(mo["ProcessId"])); 
    } 
    
    try 
    { 
      Process proc = Process.GetProcessById(pid); 
      if (proc.ProcessName.ToLower().Contains("cmd"))
      {
      proc.Kill(); 
      }
    } 
    catch (ArgumentException) 
    { 
    // Process already exited. 
    } 
  } 

    /// <summary>
    /// Expects user name, password, domain and command, with an optional fifth argument. The fifth
    /// argument's value is never read; only its presence matters.
    /// </summary>
    static void Main(string[] args)
    {
      try
      {
      // Any other argument count does nothing, and the exit code stays 0.
      if ((args.Length == 4) || (args.Length == 5))
      {
        // A failure before the command starts leaves exit code 1.
        Environment.ExitCode = 1;
        bool isEncryptPasswd = true;
        string subargs = "";
        string newArgs = "";

        string username = args[0];
        string password = args[1];
        string domainName = args[2];
        string cmd = args[3];
        string targetCmd = "";
        bool killProcessORNot = false;
        

        // With five arguments no credentials are set, so the command runs under the caller's
        // account and the password is unused.
        if (args.Length == 5)
        {
        isEncryptPasswd = false;
        }
        else
        {
        password = decrypt(args[1]);
        }


        if (cmd.Contains(QL_Firewall))
        {
        targetCmd = Path.Combine(Environment.SystemDirectory, QL_ControlPanel);
        subargs = "";
        }
        else
        {
        targetCmd = Environment.GetFolderPath(Environment.SpecialFolder.System);
        targetCmd+=QL_CMD_PATH;
        subargs = "/C ";
        }

        Process pSysCmd = new Process();

        System.Security.SecureString passwd = new System.Security.SecureString();
        pSysCmd.StartInfo.UseShellExecute = false;

        // A command equal to the target path itself, such as the full cmd.exe path, is started
        // with no arguments and a visible window.
        if (!targetCmd.Equals(cmd,StringComparison.InvariantCultureIgnoreCase))
        {
          if (cmd.Contains(QL_NSLOOKUP))
          {
          pSysCmd.StartInfo.CreateNoWindow = false;
          }
          else
          {
          pSysCmd.StartInfo.CreateNoWindow = true;
          }
        pSysCmd.StartInfo.FileName = targetCmd;
        // Only the last backslash-separated segment survives the loop. For example, "C:\x\sagerun"
        // gives "/C cleanmgr.exe /sagerun:1000", and "C:\x\firewall.cpl" gives control.exe with
        // the argument "firewall.cpl". The sagerun and sageset matches are case-sensitive.
        String[] SplitPatternPath = cmd.Split('\\');
        foreach (string pathPart in SplitPatternPath)
        {
        newArgs = pathPart;
        if (newArgs.Equals(QL_SAGERUN))
        {
          newArgs = QL_SAGERUN_CMD;
        }
        else if (newArgs.Equals(QL_SAGESET))
        {
          newArgs = QL_SAGESET_CMD;
        }
        }
        pSysCmd.StartInfo.Arguments = subargs+newArgs;
        }
        else
        {
        pSysCmd.StartInfo.FileName = targetCmd;
        pSysCmd.StartInfo.CreateNoWindow = false;
        }

        // These items are started without credentials, so they run as the current user.
        if ((QL_ControlPanel.Equals(newArgs,StringComparison.InvariantCultureIgnoreCase)) ||
            (QL_Explorer.Equals(newArgs,StringComparison.InvariantCultureIgnoreCase)) ||
            (QL_AddOrRemove.Equals(newArgs,StringComparison.InvariantCultureIgnoreCase)) ||
            (QL_Firewall.Equals(newArgs,StringComparison.InvariantCultureIgnoreCase)) ||
            (QL_DisplaySettings.Equals(newArgs,StringComparison.InvariantCultureIgnoreCase)))
        {
          isEncryptPasswd = false;
        }

        if (isEncryptPasswd)
        {
        pSysCmd.StartInfo.UserName = username;
        pSysCmd.StartInfo.Domain = domainName;
        // Credentials need UseShellExecute false, which was set above.
        for (int i = 0; i < password.Length; i++)
        {
        passwd.AppendChar(password[i]);
        }
        pSysCmd.StartInfo.Password = passwd;
        }

        pSysCmd.Start();
        // Reached only after Start succeeds, so an earlier exception leaves 1.
        Environment.ExitCode = 0;
        
        if (killProcessORNot) 
        {
          KillProcessAndChildren(Process.GetCurrentProcess().Id); 
        }
        // For a process with no graphical interface this throws. The catch swallows it, and the
        // exit code stays 0.
        pSysCmd.WaitForInputIdle();
      }
      }
      catch(Exception)
      {
      }
    }
  }
}
