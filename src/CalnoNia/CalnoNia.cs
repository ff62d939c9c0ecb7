/*
 * Runs as a setup-project installer. Install stores the target directory and install type in the
 * saved state. Commit later reads them back, grants the Everyone group read-and-execute access on
 * that directory, and copies a type-specific profile into its Profile subfolder. Commit writes a
 * step-by-step trace to a text file at the drive root and closes it on both success and failure.
 * ReplaceInFile does the copy, first moving any existing profile to the lowest free numbered
 * backup. Install must run before Commit, because Commit depends on the TargetDir and InstallType
 * keys that Install stores.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Security.AccessControl;
using System.Windows.Forms;

using System.Collections.Generic;

using System.Security.Principal;
using System.IO;


namespace CalnoNia
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find this class and call its Install and Commit
    /// overrides.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class CalnoNia : System.Configuration.Install.Installer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is released here, and only on an explicit dispose, not
            // during finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";

        }

        #endregion

        public CalnoNia()
        {
            // Builds the two file dialogs; nothing else is set up before the installer runs.
            InitializeComponent();
        }
        public override void Install(IDictionary stateSaver)
        {
            // The base installer runs first, so its own steps finish before the custom keys are
            // added.
            base.Install(stateSaver);

            // pass install target dir
            stateSaver.Add("TargetDir", Context.Parameters["DP_TargetDir"].ToString());
            // InstallType is stored as passed, possibly null, while a missing DP_TargetDir makes
            // the ToString call above throw and stops the install.
            stateSaver.Add("InstallType", Context.Parameters["InstallType"]);

        }

        public override void Commit(IDictionary savedState)
        {

            // The trace file is overwritten on every commit, so it only ever holds the last run.
            StreamWriter writer = new StreamWriter(@"c:\test.txt");
            writer.WriteLine("Installing:");

            // If the base commit fails, the trace is closed and the original exception is rethrown
            // unchanged.
            try
            {
                base.Commit(savedState);
            }
            catch
            {
                writer.Close();
                throw;
            }

            writer.WriteLine("Commit");

            try
            {
                writer.WriteLine("Get everyone");
                // Create a security identifier according to 
                // the value of the Everyone property.

                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // Create a NTAccount object according to security identifier value.
                // - Translate conversion type - NTAccount is the account with specified SID value.
                NTAccount acc = sid.Translate(typeof(NTAccount)) as NTAccount;

                // Get the NT account name for its SID value.
                string identity = acc.ToString();

                writer.WriteLine("Everyone = " + identity);

                // These branches only add diagnostics to the trace; execution continues to the
                // TargetDir reads below either way.
                if (savedState == null)
                {
                    writer.WriteLine("Saved state null");
                }
                else if (savedState["TargetDir"] == null)
                {
                    writer.WriteLine("TargetDir null");

                    writer.WriteLine("key - vals");
                    // Every saved key and value is dumped so the trace shows what Install actually
                    // stored.
                    foreach (string keyVal in savedState.Keys)
                    {
                        writer.WriteLine(keyVal + " = " + savedState[keyVal]);
                    }
                }
                writer.WriteLine();
                writer.WriteLine("Get Target DIR = '" + savedState["TargetDir"].ToString() + "'");

                // Get the discretionary ACL of the directory, add rights, then apply it back.

                // Start by getting a DirectorySecurity object that represents the 
                // current security settings.

                DirectorySecurity dSecurity = System.IO.Directory.GetAccessControl(savedState["TargetDir"].ToString());

                writer.WriteLine("Create Rule");
                // Add the FileSystemAccessRule to the security settings. 
                FileSystemAccessRule accessRule = new FileSystemAccessRule(identity,
                    FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);

                writer.WriteLine("Add Rule");
                // AddAccessRule merges the rule into the DACL read above; nothing changes on disk
                // until SetAccessControl writes it back.
                dSecurity.AddAccessRule(accessRule);

                writer.WriteLine("Set Access");
                // Set the new access settings.
                System.IO.Directory.SetAccessControl(savedState["TargetDir"].ToString(), dSecurity);

                // Because the verbatim literal is two backslashes, only a doubled trailing
                // separator is trimmed by one character, e.g. C:\App\\ becomes C:\App\. The file
                // names are then appended directly, so the path is expected to end in a single
                // backslash.
                string target = savedState["TargetDir"].ToString();
                // if we came with "\\" at the end of the path, remove it
                if (target.EndsWith(@"\\")) {
                    target = target.Substring(0, target.Length - 1);
                }

                writer.WriteLine();
                writer.WriteLine("Replace for install type: " + savedState["InstallType"]);
                // int.Parse throws on a missing or non-numeric value, which the catch below turns
                // into an InstallException.
                int instType = int.Parse(savedState["InstallType"].ToString());

                // Type 1 copies DesktopProfile.ini and type 2 copies LaptopProfile.ini; any other
                // number leaves the Profile folder untouched.
                if (instType == 1)
                {
                    ReplaceInFile(writer, target + @"DesktopProfile.ini", target + @"Profile\", @"Profile.ini");

                }
                else if (instType == 2)
                {
                    ReplaceInFile(writer, target + @"LaptopProfile.ini", target + @"Profile\", @"Profile.ini");

                }

            }
            catch (Exception exp)
            {
                // The trace is closed before the wrapped exception is thrown, and the
                // InstallException keeps the original as its inner exception.
                writer.WriteLine("Exception");
                writer.Close();
                throw new InstallException("A forced exception stack trace: " + exp.StackTrace, exp);
            }
            writer.Close();
        }
        // Copy infile to outprofile in outpath, first moving an existing outprofile to the first free numbered backup
        public static void ReplaceInFile(StreamWriter log, string sInFile, string sOutPath, string sOutProfile)
        {
            // Every step is echoed to the caller's log, which must be open; this method never
            // closes it.
            log.WriteLine("OutPath is '" + sOutPath + "'");
            log.WriteLine();

            if (!Directory.Exists(sOutPath))
            {
                log.WriteLine("OutPath doesn't exist, need to Create it.");
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(sOutPath);
                log.WriteLine("OutPath was Created successfully.");
            }
            else
            {
                log.WriteLine("OutPath exists.");
            }
            log.WriteLine();

            string sOutFullName = sOutPath + sOutProfile;
            log.WriteLine("OutFile is '" + sOutFullName + "'");
            if (File.Exists(sOutFullName))
            {
                log.WriteLine("OutFile exists.");
                // Backups are numbered from 1 upward. For example, if Profile.ini, Profile.ini.1
                // and Profile.ini.2 exist, the loop stops at Profile.ini.3 and the current profile
                // is moved there.
                int fileNo = 1;
                string bakPath = sOutFullName + "." + fileNo;

                log.WriteLine();
                log.WriteLine("Trying to Move original File '" + sOutFullName + "' to Backup File '" + bakPath + "'...");
                while (File.Exists(bakPath))
                {
                    log.WriteLine("Backup File '" + bakPath + "' exists.");
                    bakPath = sOutFullName + "." + ++fileNo;

                    log.WriteLine();
                    log.WriteLine("Trying to Move original File '" + sOutFullName + "' to Backup File '" + bakPath + "'...");
                }
                // so, bakPath now is bak file, non existant
                File.Move(sOutFullName, bakPath);
                log.WriteLine("Moved successfully original File '" + sOutFullName + "' to '" + bakPath + "'.");
            }
            else
            {
                log.WriteLine("OutFile '" + sOutFullName + "' doesn't exist, don't need a backup.");
            }
            log.WriteLine();


            // now make copies
            log.WriteLine("Start Reading from file '" + sInFile + "'...");
            // The whole source file is read into memory before the target is opened, so a missing
            // source throws after the backup move has already happened.
            StreamReader reader = new StreamReader(sInFile);
            String content = reader.ReadToEnd();
            reader.Close();
            log.WriteLine("Finished Successfully Reading from file '" + sInFile + "'.");
            log.WriteLine();

            log.WriteLine("Start Writing to file '" + sOutFullName + "'...");
            // A new StreamWriter creates the target, or truncates it if present; the finally block
            // closes it even when the write fails.
            StreamWriter writer = new StreamWriter(sOutFullName);
            try
            {
                writer.Write(content);
            }
            finally
            {
                writer.Close();
            }
            log.WriteLine("Finished Successfully Writing to file '" + sOutFullName + "'.");
            log.WriteLine();


        }
    }
}
