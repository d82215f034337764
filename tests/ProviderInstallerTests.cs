/*
 * Tests that ProviderInstaller's Commit writes the COM registration under HKEY_CLASSES_ROOT and
 * that both Uninstall and Rollback remove it. Registration counts only when the ProgID key and the
 * CLSID's ProgId key exist and point at each other.
 */
using System.Collections;
using Microsoft.Win32;
using Xunit;

namespace CaoProv.EchonetLite.Tests
{
    public class ProviderInstallerTests
    {
        private const string PROG_ID = "CaoProv.ECHONETLite";
        private const string CLSID = @"CLSID\{da326ffd-3b72-4f76-9590-dd3590f382cf}";

        private static bool Registered()
        {
            // Both keys are opened read-only; a null key means it is absent.
            using (var key = Registry.ClassesRoot.OpenSubKey(PROG_ID + @"\CLSID"))
            using (var clsid = Registry.ClassesRoot.OpenSubKey(CLSID + @"\ProgId"))
            {
                // The CLSID's ProgId default value must equal the ProgID for the pair to count as
                // registered.
                return key != null && clsid != null && (string)clsid.GetValue("") == PROG_ID;
            }
        }

        [Fact]
        public void CommitRegistersAndUninstallOrRollbackRemoves()
        {
            var installer = new ProviderInstaller();

            // Each installer call gets an empty state dictionary; a second Commit after Uninstall
            // shows registration can be repeated.
            installer.Commit(new Hashtable());
            Assert.True(Registered());
            installer.Uninstall(new Hashtable());
            Assert.False(Registered());

            installer.Commit(new Hashtable());
            Assert.True(Registered());
            installer.Rollback(new Hashtable());
            Assert.False(Registered());
        }
    }
}
