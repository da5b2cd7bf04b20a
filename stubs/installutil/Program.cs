// Stand-in for the .NET install tool, which is not to be had here; under Mono the steps of
// System.Configuration.Install do nothing. Usage: installutil [/u] <assembly>. It creates each
// [RunInstaller(true)] class of the assembly and, for it and every installer under it, raises the
// steps in the tool's order through the protected On... methods of Installer: before install,
// install, after install, then commit; on an exception before rollback, rollback and after
// rollback, each installer with the state it saved; with /u before uninstall, uninstall and after
// uninstall. The install, rollback and uninstall of the Windows service itself have no place here
// (mono-service runs the service): those steps are only printed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        private static readonly Dictionary<Installer, IDictionary> savedStates = new Dictionary<Installer, IDictionary>();

        [STAThread]
        public static int Main(string[] args)
        {
            return Run(Assembly.LoadFrom(args[args.Length - 1]), args[0] == "/u");
        }

        /// <summary>Installs, or uninstalls, the installers of the assembly; 0 where it went through.</summary>
        public static int Run(Assembly assembly, bool uninstall)
        {
            string action = uninstall ? "uninstall" : "install";
            List<Installer> installers = assembly.GetExportedTypes()
                .Where(t => ((RunInstallerAttribute)Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute)) ?? RunInstallerAttribute.No).RunInstaller)
                .Select(t => (Installer)Activator.CreateInstance(t)).ToList();
            try
            {
                foreach (Installer installer in installers)
                {
                    if (uninstall)
                    {
                        Step(installer, "OnBeforeUninstall", "uninstall", "OnAfterUninstall", true);
                    }
                    else
                    {
                        Step(installer, "OnBeforeInstall", "install", "OnAfterInstall", false);
                        Step(installer, "OnCommitting", "commit", "OnCommitted", false);
                    }
                }
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("An exception occurred during the {0}: {1}", action, e.InnerException.Message);
                if (!uninstall)
                {
                    try
                    {
                        installers.ForEach(i => Step(i, "OnBeforeRollback", "rollback", "OnAfterRollback", true));
                    }
                    catch (TargetInvocationException r)
                    {
                        Console.WriteLine("An exception occurred during the rollback: " + r.InnerException.Message);
                    }
                }
                Console.WriteLine("The {0} failed.", action);
                return 1;
            }
            Console.WriteLine("The {0} completed.", action);
            return 0;
        }

        // Raises before, prints the step itself, goes through the installers under this one (last
        // first where reverse) and raises after, as Installer does on Windows.
        private static void Step(Installer installer, string before, string step, string after, bool reverse)
        {
            if (!savedStates.ContainsKey(installer))
            {
                savedStates[installer] = new Hashtable();
            }
            Raise(installer, before);
            Console.WriteLine("{0}: {1}", installer.GetType().Name, step);
            IEnumerable<Installer> children = installer.Installers.Cast<Installer>();
            foreach (Installer child in reverse ? children.Reverse() : children)
            {
                Step(child, before, step, after, reverse);
            }
            Raise(installer, after);
        }

        private static void Raise(Installer installer, string method)
        {
            Console.WriteLine("{0}: {1}", installer.GetType().Name, method);
            typeof(Installer).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(installer, new object[] { savedStates[installer] });
        }
    }
}
