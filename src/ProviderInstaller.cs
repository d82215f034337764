/*
 * Installer hooks that pass the CaoManagedProvController type to its RegisterFunction when an
 * installation commits. They pass it to UnregisterFunction when the installation rolls back or is
 * uninstalled.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using CaoProv.EchonetLite.Setting;

namespace CaoProv.EchonetLite
{
    [RunInstaller(true)]
    public class ProviderInstaller : System.Configuration.Install.Installer
    {
        public override void Commit(System.Collections.IDictionary stateSaver)
        {
            CaoManagedProvController.RegisterFunction(typeof(CaoManagedProvController));
        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            CaoManagedProvController.UnregisterFunction(typeof(CaoManagedProvController));
        }
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            CaoManagedProvController.UnregisterFunction(typeof(CaoManagedProvController));
        }


    }
}
