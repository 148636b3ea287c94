using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;
using Xunit;

namespace ToolboxInstaller.Tests
{
    // Each test runs in a new current directory, where the Visual Studio stand-in keeps toolbox.txt.
    public class InstallerTests
    {
        public InstallerTests()
        {
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
        }

        static void Main(params string[] args)
        {
            // Because the call goes through reflection, any exception from the installer arrives
            // wrapped in a TargetInvocationException.
            typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        static string[] Toolbox()
        {
            return File.ReadAllLines("toolbox.txt");
        }

        [DllImport("ole32.dll")]
        static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        [Fact]
        public void InstallAddsTheFilesToTheirTabs()
        {
            Main("install", "My Controls", "A.dll");
            Main("install", "Other", "B.dll");
            Main("install", "My Controls", "B.dll");
            string dir = Directory.GetCurrentDirectory();
            // Lines come back in insertion order, and the third field is the file path resolved
            // against the current directory.
            Assert.Equal(new[] { $"My Controls\tA.dll\t{dir}/A.dll", $"Other\tB.dll\t{dir}/B.dll", $"My Controls\tB.dll\t{dir}/B.dll" }, Toolbox());
        }

        [Fact]
        public void UninstallDeletesEveryItemOfThatNameInTheTab()
        {
            string a = Path.GetFullPath("A.dll");
            Main("install", "My Controls", a);
            Main("install", "My Controls", "B.dll");
            Main("install", "My Controls", "sub/A.dll");
            Main("install", "Other", a);
            Main("uninstall", "My Controls", a);
            // Both A.dll entries in My Controls go, because they share the name A.dll even though
            // their paths differ. The entry with the same full path under Other stays.
            Assert.Equal(new[] { "My Controls\tB.dll\t" + Path.GetFullPath("B.dll"), $"Other\tA.dll\t{a}" }, Toolbox());
        }

        [Fact]
        public void UnknownVerbDoesNothingAndTwoArgumentsThrow()
        {
            Main("install", "My Controls", "A.dll");
            string[] before = Toolbox();
            // An unrecognised verb such as remove leaves the file exactly as it was.
            Main("remove", "My Controls", "A.dll");
            Assert.Equal(before, Toolbox());
            // With only two arguments the entry point indexes past the end of args.
            Exception e = Assert.Throws<TargetInvocationException>(() => Main("install", "My Controls"));
            Assert.IsType<IndexOutOfRangeException>(e.InnerException);
        }

        [Fact]
        public void DisposeClosesTheProjectAndUnregistersTheFilter()
        {
            DTE dte = (DTE)Microsoft.VisualBasic.Interaction.CreateObject("VisualStudio.DTE.10.0");
            using (Installer ir = new Installer(dte))
            {
                ir.Install("My Controls", "A.dll");
            }
            ToolBox toolbox = (ToolBox)dte.Windows.Item(Constants.vsWindowKindToolbox).Object;
            // Once the installer is disposed, the stub's solution is closed, so adding a .NET
            // component throws.
            Assert.Throws<InvalidOperationException>(() => toolbox.ToolBoxTabs.Add("Other").ToolBoxItems.Add("B.dll", "B.dll", vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent));
            // Registering null returns the filter that was in place before; null here shows
            // Dispose removed the installer's filter.
            CoRegisterMessageFilter(null, out IOleMessageFilter old);
            Assert.Null(old);
        }

        [Fact]
        public void MessageFilterRetriesCallsRejectedForLater()
        {
            using (Installer ir = new Installer(null))
            {
                IOleMessageFilter filter = ir;
                // Reject type 2 (SERVERCALL_RETRYLATER) retries after 50 ms, any other type gives
                // -1 to cancel. Incoming calls are handled (0), and pending messages get default
                // processing (2).
                Assert.Equal(50, filter.RetryRejectedCall(IntPtr.Zero, 0, 2));
                Assert.Equal(-1, filter.RetryRejectedCall(IntPtr.Zero, 0, 1));
                Assert.Equal(0, filter.HandleInComingCall(0, IntPtr.Zero, 0, IntPtr.Zero));
                Assert.Equal(2, filter.MessagePending(IntPtr.Zero, 0, 0));
            }
        }
    }
}
