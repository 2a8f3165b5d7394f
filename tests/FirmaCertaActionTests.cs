/*
 * Tests FirmaCertaAction the way an install host drives it: each test builds the action with DP_
 * parameters in its Context, runs Install then Commit on one Hashtable, and checks which paths
 * under its own folder appear in registered.txt in the test binary folder and how many
 * fchttpserver processes run. The constructor puts that folder first on PATH and fills a fresh
 * temp folder with empty dll files and a copy of the server. Dispose undoes all of it, so tests
 * don't see each other's state.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CAFirmaCerta.Tests
{
    public class FirmaCertaActionTests : IDisposable
    {
        /// <summary>
        /// Trimming then adding '/' leaves exactly one trailing slash, so file names can be
        /// appended directly.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder; the trailing '/'
        /// also makes StartsWith(dir) match only paths inside it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
        /// <summary>
        /// The expected registration lists in the tests use this name, so it must match the file
        /// the action registers on this OS.
        /// </summary>
        readonly string shellExt = Environment.Is64BitOperatingSystem ? "FCShellExt64.dll" : "FCShellExt.dll";

        public FirmaCertaActionTests()
        {
            // PATH is changed for the whole test process, and Bin is put before the existing
            // entries.
            Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "fcx.dll", "");
            File.WriteAllText(dir + shellExt, "");
            File.Copy(Bin + "fchttpserver.exe", dir + "fchttpserver.exe");
        }

        public void Dispose()
        {
            // This kills every fchttpserver on the machine, and Servers(0) then waits for them to
            // exit, so the copied exe is no longer in use when the folder is deleted.
            foreach (Process server in Process.GetProcessesByName("fchttpserver"))
                server.Kill();
            Servers(0);
            // Unregisters anything a test left under its folder, so registered.txt doesn't keep
            // growing across runs.
            foreach (string path in Registered())
                FirmaCertaAction.Register_Dlls(path, true);
            Directory.Delete(dir, true);
        }

        // The action as the host makes it: a Context holding the DP_ parameters given as name, value pairs.
        static FirmaCertaAction Action(params string[] parameters)
        {
            FirmaCertaAction action = new FirmaCertaAction { Context = new InstallContext() };
            // Arguments are read as name, value pairs, so an odd count throws at parameters[i +
            // 1].
            for (int i = 0; i < parameters.Length; i += 2)
                action.Context.Parameters[parameters[i]] = parameters[i + 1];
            return action;
        }

        Hashtable Install(FirmaCertaAction action)
        {
            Hashtable state = new Hashtable();
            action.Install(state);
            action.Commit(state);
            return state;
        }

        string[] Registered()
        {
            string list = Bin + "registered.txt";
            // With no list yet the result is empty, and lines keep file order, which the array
            // comparisons in the tests depend on.
            return File.Exists(list) ? File.ReadAllLines(list).Where(p => p.StartsWith(dir)).ToArray() : new string[0];
        }

        // Waits a little for the count of running servers to settle on the one expected.
        static int Servers(int expected)
        {
            int count = 0;
            // Polls up to 50 times, 100 ms apart (about 5 s), and returns the last count, so a
            // failed assert shows the actual number.
            for (int i = 0; i < 50 && (count = Process.GetProcessesByName("fchttpserver").Length) != expected; i++)
                Thread.Sleep(100);
            return count;
        }

        [Fact]
        public void Install_SavesPassedParametersOnly()
        {
            Hashtable state = new Hashtable();
            // Several options are passed in one value, separated by '|'.
            Action("DP_TargetDir", dir, "DP_Options", "FCX|SHELLEXT", "DP_HttpService", "1").Install(state);
            Assert.Equal(dir, state["TargetDir"]);
            Assert.Equal("FCX|SHELLEXT", state["Options"]);
            Assert.Equal("1", state["HttpService"]);

            state = new Hashtable();
            Action("DP_TargetDir", dir, "DP_Options", "FCX").Install(state);
            // A parameter that isn't passed leaves no key at all, rather than a null value.
            Assert.False(state.Contains("HttpService"));
            // Without DP_TargetDir, Install must fail.
            Assert.ThrowsAny<Exception>(() => Action("DP_Options", "FCX").Install(new Hashtable()));
        }

        [Fact]
        public void Commit_RegistersBothLibrariesAndStartsOneServer()
        {
            FirmaCertaAction action = Action("DP_TargetDir", dir, "DP_Options", "FCX|SHELLEXT", "DP_HttpService", "1");
            Hashtable state = Install(action);
            Assert.Equal(new[] { dir + "fcx.dll", dir + shellExt }, Registered());
            Assert.Equal(1, Servers(1));

            // A second Commit with the same state must not start a second server.
            action.Commit(state);
            Assert.Equal(1, Servers(1));
        }

        [Fact]
        public void Commit_WithFcxAloneAndNoHttpService_RegistersFcxOnly()
        {
            Install(Action("DP_TargetDir", dir, "DP_Options", "FCX"));
            Assert.Equal(new[] { dir + "fcx.dll" }, Registered());
            Assert.Equal(0, Servers(0));
        }

        [Fact]
        public void Uninstall_UnregistersAndStopsServer()
        {
            FirmaCertaAction action = Action("DP_TargetDir", dir, "DP_Options", "FCX|SHELLEXT", "DP_HttpService", "1");
            Hashtable state = Install(action);
            Assert.Equal(1, Servers(1));

            action.Uninstall(state);
            Assert.Empty(Registered());
            Assert.Equal(0, Servers(0));
        }

        [Fact]
        public void Register_Dlls_PathWithSpace()
        {
            // The space checks that the path reaches the registration tool as a single argument.
            string path = dir + "my lib.dll";
            File.WriteAllText(path, "");
            FirmaCertaAction.Register_Dlls(path, false);
            Assert.Equal(new[] { path }, Registered());
            FirmaCertaAction.Register_Dlls(path, true);
            Assert.Empty(Registered());
        }
    }
}
