/*
 * Custom installer step that stores setup parameters at install time and uses them later to
 * register COM DLLs and manage the fchttpserver process. Install copies the target directory, an
 * option list and an HTTP service flag from the install context into the saved state. Commit and
 * Uninstall read those values back. They call regsvr32 to register or unregister fcx.dll and the
 * shell extension, depending on which options are present. Commit also starts the HTTP server, and
 * Uninstall first kills it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Collections.Specialized;

namespace CAFirmaCerta
{
    /// <summary>
    /// Customized action executed during the install process
    /// </summary>
    [RunInstaller(true)]
    public partial class FirmaCertaAction : Installer
    {
        #region Constructors

        public FirmaCertaAction()
        {
            this.InitializeComponent();
        }
        #endregion

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // TargetDir is mandatory, because a missing DP_TargetDir throws here. File names are
            // appended to it without a separator, so the value must end with one.
            stateSaver.Add("TargetDir", Context.Parameters["DP_TargetDir"].ToString());
            AddContextParameter(stateSaver, "DP_Options", "Options");
            AddContextParameter(stateSaver, "DP_HttpService", "HttpService");
        }

        /// <summary>
        /// Optional parameters are stored only when supplied, so the readers below must cope with
        /// absent keys.
        /// </summary>
        private void AddContextParameter(IDictionary stateSaver, string name, string targetname )
        {
            if (Context.Parameters[name] != null)
            {
                stateSaver.Add(targetname, Context.Parameters[name].ToString());
            }
        }

        /// <summary>
        /// Returns an empty string for an absent key, so the "1" check in Commit simply fails
        /// instead of throwing.
        /// </summary>
        private string getParam(IDictionary savedState, string targetname)
        {
            string ret = "";
            Object val = savedState[targetname];
            if (val != null)
            {
                ret = val.ToString();
            }
            return ret;
        }

        private StringCollection getOptions( IDictionary savedState)
        {
            StringCollection options = new StringCollection();
            Object val = savedState["Options"];

            if (val != null)
            {
                // A value such as "FCX|SHELLEXT" becomes two entries. These are matched exactly by
                // IndexOf.
                options.AddRange(val.ToString().Split('|'));
            }

            return options;
        }

        private string getFCShellExtFilename()
        {
            string fcShellExtFilename = "FCShellExt.dll";

            // The choice follows OS bitness, not process bitness.
            if (Environment.Is64BitOperatingSystem)
            {
                fcShellExtFilename = "FCShellExt64.dll";
            }

            return fcShellExtFilename;
        }

        private void KillProcess(string name)
        {
            // Controllo che la finestra non sia aperta
            System.Diagnostics.Process[] fcproceses = System.Diagnostics.Process.GetProcessesByName(name);
            foreach (System.Diagnostics.Process fcpros in fcproceses)
            {
                fcpros.Kill();
            }
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            string targetdir = savedState["TargetDir"].ToString();
            StringCollection options = getOptions(savedState);

            if (options.IndexOf("FCX") >= 0)
            {
                Register_Dlls(targetdir + @"fcx.dll", false);
            }
            if (options.IndexOf("SHELLEXT") >= 0)
            {
                Register_Dlls(targetdir + getFCShellExtFilename(), false);
            }

            // The server is started only when no process with that name is running and HttpService
            // was saved as "1".
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName("fchttpserver");
            if (processes.Length == 0 && getParam(savedState, "HttpService") == "1")
            {
                System.Diagnostics.Process.Start(targetdir + @"fchttpserver.exe");
            }
        }

        public static void Register_Dlls(string filePath, bool unreg)
        {
            // For example, unregistering C:\FC\fcx.dll produces: /u /s "C:\FC\fcx.dll". The quotes
            // keep paths with spaces intact.
            string exeCommand = @"/s " + "\"" + filePath + "\"";
            if (unreg)
                exeCommand = "/u " + exeCommand;

            Process RegisterDlls = new Process();
            RegisterDlls.StartInfo.FileName = "regsvr32.exe";
            RegisterDlls.StartInfo.Arguments = exeCommand;
            RegisterDlls.StartInfo.UseShellExecute = false;
            RegisterDlls.StartInfo.CreateNoWindow = true;
            RegisterDlls.StartInfo.RedirectStandardOutput = true;
            RegisterDlls.Start();
            // Blocks until regsvr32 finishes, so registrations run one after another.
            RegisterDlls.WaitForExit();
            RegisterDlls.Close();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            // Every process named fchttpserver is terminated before the DLLs are unregistered.
            KillProcess("fchttpserver");

            string targetdir = savedState["TargetDir"].ToString();
            StringCollection options = getOptions(savedState);

            if (options.IndexOf("FCX") >= 0)
            {
                Register_Dlls(targetdir + @"fcx.dll", true);
            }
            if (options.IndexOf("SHELLEXT") >= 0)
            {
                Register_Dlls(targetdir + getFCShellExtFilename(), true);
            }
        }
    }
}
