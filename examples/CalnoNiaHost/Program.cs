using System;
using System.Collections;
using System.Configuration.Install;

namespace CalnoNiaHost
{
    /// <summary>
    /// Does the setup host's part for the CalnoNia installer: CalnoNiaHost TARGETDIR INSTALLTYPE,
    /// where TARGETDIR ends with a separator and INSTALLTYPE is 1 (desktop) or 2 (laptop).
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            global::CalnoNia.CalnoNia installer = new global::CalnoNia.CalnoNia();
            installer.Context = new InstallContext();
            installer.Context.Parameters["DP_TargetDir"] = args[0];
            installer.Context.Parameters["InstallType"] = args[1];

            Hashtable state = new Hashtable();
            installer.Install(state);
            Console.WriteLine("TargetDir = " + state["TargetDir"]);
            Console.WriteLine("InstallType = " + state["InstallType"]);

            installer.Commit(state);
        }
    }
}
