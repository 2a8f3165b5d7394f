// Stand-in for the .NET Framework's InstallUtil: InstallUtil.exe [/u] [/Name=Value ...] Assembly.dll
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace InstallUtil
{
    class Program
    {
        static int Main(string[] args)
        {
            bool uninstall = false;
            string path = null;
            InstallContext context = new InstallContext();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                // Only "/u" selects uninstall here, while InstallUtil also accepts "/uninstall".
                if (arg == "/u")
                    uninstall = true;
                else if (arg.StartsWith("/") && eq > 0)
                    context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
                else
                    path = Path.GetFullPath(arg);
            }
            try
            {
                string statePath = Path.ChangeExtension(path, ".InstallState");
                BinaryFormatter formatter = new BinaryFormatter();
                foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes())
                {
                    RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (!typeof(Installer).IsAssignableFrom(type) || run == null || !run.RunInstaller)
                        continue;
                    // An exception from Install or Commit goes straight to the catch with no
                    // Rollback call, unlike InstallUtil, which rolls back a failed install.
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    if (uninstall)
                    {
                        using (FileStream file = File.OpenRead(statePath))
                            installer.Uninstall((IDictionary)formatter.Deserialize(file));
                        File.Delete(statePath);
                    }
                    else
                    {
                        Hashtable state = new Hashtable();
                        installer.Install(state);
                        installer.Commit(state);
                        using (FileStream file = File.Create(statePath))
                            formatter.Serialize(file, state);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
