/*
 * Exercises the CalnoNia installer class inside a fresh folder under the temp path. Each test gets
 * its own GUID-named folder, which becomes the working directory while the test runs. Dispose
 * restores the previous working directory but does not delete the folder. The Install helper
 * builds an installer with a new InstallContext carrying DP_TargetDir and InstallType, and returns
 * the state hashtable that Install filled.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace BingHighLevelUI.Tests
{
    public class CalnoNiaTests : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// The trailing separator lets the tests build paths by plain concatenation, and the saved
        /// TargetDir is compared against this exact string, separator included.
        /// </summary>
        private readonly string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;

        public CalnoNiaTests()
        {
            // CreateDirectory returns the created directory, so the folder exists before it
            // becomes the working directory.
            Environment.CurrentDirectory = Directory.CreateDirectory(target).FullName;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
        }

        private Hashtable Install()
        {
            global::CalnoNia.CalnoNia installer = new global::CalnoNia.CalnoNia();
            installer.Context = new InstallContext();
            installer.Context.Parameters["DP_TargetDir"] = target;
            installer.Context.Parameters["InstallType"] = "1";
            Hashtable state = new Hashtable();
            // The state hashtable filled here is what the tests read back and what
            // CommitWithoutTargetDirFails passes on to Commit.
            installer.Install(state);
            return state;
        }

        [Fact]
        public void InstallSavesTargetDirAndInstallType()
        {
            Hashtable state = Install();

            Assert.Equal(target, state["TargetDir"]);
            Assert.Equal("1", state["InstallType"]);
        }

        [Fact]
        public void ReplaceInFileCopiesTheProfileAndKeepsBackups()
        {
            string profileDir = target + "Profile" + Path.DirectorySeparatorChar;
            using (StreamWriter log = new StreamWriter(target + "log.txt"))
            {
                // Per the assertions below, after three runs Profile.ini holds the last text, the
                // first copy sits in Profile.ini.1 and the second in Profile.ini.2.
                for (int i = 1; i <= 3; i++)
                {
                    File.WriteAllText(target + "DesktopProfile.ini", "profile " + i);
                    global::CalnoNia.CalnoNia.ReplaceInFile(log, target + "DesktopProfile.ini", profileDir, "Profile.ini");
                }
            }

            string logText = File.ReadAllText(target + "log.txt");
            Assert.Equal("profile 3", File.ReadAllText(profileDir + "Profile.ini"));
            Assert.Equal("profile 1", File.ReadAllText(profileDir + "Profile.ini.1"));
            Assert.Equal("profile 2", File.ReadAllText(profileDir + "Profile.ini.2"));
            Assert.Contains("OutPath was Created successfully.", logText);
            Assert.Contains("Backup File '" + profileDir + "Profile.ini.1' exists.", logText);
            Assert.Contains("Finished Successfully Writing to file '" + profileDir + "Profile.ini'.", logText);
        }

        [Fact]
        public void CommitWithoutTargetDirFails()
        {
            Hashtable state = Install();
            // Without TargetDir, Commit is expected to throw an InstallException and to write
            // "TargetDir null" to c:\test.txt, outside the temp folder.
            state.Remove("TargetDir");

            Assert.Throws<InstallException>(() => new global::CalnoNia.CalnoNia().Commit(state));
            Assert.Contains("TargetDir null", File.ReadAllText(@"c:\test.txt"));
        }
    }
}
