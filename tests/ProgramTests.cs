/*
 * Runs helper programs as child dotnet processes against temporary folders and checks what they do
 * to web.config files. The first test starts two portal processes, each in its own site folder
 * holding a web.config. It then runs Process1 from the root and expects each config moved to
 * web.config.lwp, each portal to exit, and each portal listed in the output. The second test
 * expects Process2 to turn web.config.lwp back into web.config, except where a web.config already
 * exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        static Process Start(string dll, string workingDirectory)
        {
            // Standard output is redirected so callers can read the child's lines; without it
            // StandardOutput would throw.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
            info.ArgumentList.Add(dll);
            return Process.Start(info);
        }

        static string Run(string dll, string workingDirectory)
        {
            using (Process process = Start(Path.Combine(AppContext.BaseDirectory, dll), workingDirectory))
            {
                // Reading starts before waiting, so a child that writes a lot cannot block on a
                // full pipe while the test waits for it to exit.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                bool exited = process.WaitForExit(60000);
                if (!exited)
                {
                    // Kill(true) also ends any processes the child started, so a hung run leaves
                    // nothing behind before the assertion fails.
                    process.Kill(true);
                }
                Assert.True(exited, dll + " did not exit");
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        [Fact]
        public async Task Process1RenamesEachPortalConfigAndWaitsUntilThePortalsStop()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            Process[] portals = new Process[2];
            try
            {
                for (int i = 0; i < portals.Length; i++)
                {
                    string site = Directory.CreateDirectory(Path.Combine(root, "Site" + i)).FullName;
                    foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "stub")))
                    {
                        File.Copy(file, Path.Combine(site, Path.GetFileName(file)));
                    }
                    File.WriteAllText(Path.Combine(site, "web.config"), "<configuration />");
                    File.WriteAllText(Path.Combine(site, "web.config.lwp"), "left from an earlier run");
                    portals[i] = Start(Path.Combine(site, "LabWebPortalCore.dll"), site);
                    // Waiting for the first printed line means the portal is already polling for
                    // web.config before Process1 runs; WaitAsync throws if it takes over 30
                    // seconds.
                    Assert.NotNull(await portals[i].StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
                }

                string output = Run("Process1.dll", root);

                for (int i = 0; i < portals.Length; i++)
                {
                    string site = Path.Combine(root, "Site" + i);
                    Assert.False(File.Exists(Path.Combine(site, "web.config")));
                    Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(site, "web.config.lwp")));
                    Assert.True(portals[i].WaitForExit(10000), "stand-in still running");
                    // Process1 must report each portal as its process id, a semicolon, its DLL
                    // path and a pipe.
                    Assert.Contains(portals[i].Id + ";" + Path.Combine(site, "LabWebPortalCore.dll") + "|", output);
                }
            }
            finally
            {
                // Portals still running after a failed assertion are killed so the temporary
                // folder can be deleted.
                foreach (Process portal in portals.Where(p => p != null && !p.HasExited))
                {
                    portal.Kill();
                }
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void Process2RestoresEachConfigUnlessOneAlreadyStandsThere()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            string[] folders = { Path.Combine("C:\\inetpub\\wwwroot", "a"), Path.Combine("D:\\inetpub\\wwwroot", "b", "c"), Path.Combine("C:\\inetpub\\wwwroot", "d") };
            foreach (string folder in folders)
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                File.WriteAllText(Path.Combine(root, folder, "web.config.lwp"), folder);
            }
            string kept = Path.Combine(root, folders[2]);
            File.WriteAllText(Path.Combine(kept, "web.config"), "current");

            string output = Run("Process2.dll", root);

            foreach (string folder in folders.Take(2))
            {
                Assert.Equal(folder, File.ReadAllText(Path.Combine(root, folder, "web.config")));
                Assert.False(File.Exists(Path.Combine(root, folder, "web.config.lwp")));
                Assert.Contains("Processed file '" + Path.Combine(folder, "web.config") + "'.", output);
            }
            Assert.Equal("current", File.ReadAllText(Path.Combine(kept, "web.config")));
            Assert.Equal(folders[2], File.ReadAllText(Path.Combine(kept, "web.config.lwp")));
            // Exactly two reports mean the folder that already had a web.config was skipped rather
            // than reported.
            Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("Processed file")));
            Directory.Delete(root, true);
        }
    }
}
