/*
 * Command-line tool that starts a new Visual Studio automation instance over COM and adds or
 * removes one toolbox item in a named tab. Main passes the verb, tab name and file path from its
 * arguments to an Installer. The Installer registers itself as the thread's OLE message filter so
 * that calls the busy IDE rejects with "retry later" are retried. Install first creates a
 * temporary Windows Application project and then adds the item. Dispose closes the solution,
 * releases the IDE, unregisters the filter and deletes any temporary project.
 */
using System;
using EnvDTE;
using EnvDTE80;
using System.IO;
using System.Runtime.InteropServices;

namespace ToolboxInstaller
{
    class Program
    {
        /// <summary>
        /// The message filter registered by Installer only works on a single-threaded apartment
        /// thread, so Main must keep this attribute.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Interaction.CreateObject binds late through the ProgID and starts a fresh IDE
            // instance. The result is then cast to the typed DTE interface.
            DTE dte = (DTE)Microsoft.VisualBasic.Interaction.CreateObject("VisualStudio.DTE.10.0");

            // The using block makes Dispose run even when Install or Uninstall throws, so the IDE
            // is closed and the temporary files are removed.
            using (Installer ir = new Installer(dte))
            {
                // Expects at least three arguments: the verb, the tab name and the file path. Any
                // other verb does nothing, but the IDE is still started and closed.
                if (args[0].Equals("uninstall"))
                {
                    ir.Uninstall(args[1], args[2]);
                }
                else if (args[0].Equals("install"))
                {
                    ir.Install(args[1], args[2]);
                }
            }
        }
    }

    public class Installer : IOleMessageFilter, IDisposable
    {
        DTE dte;
        /// <summary>
        /// tempFile and projPath are set only by Install. A null projPath tells Dispose that
        /// nothing was created on disk.
        /// </summary>
        string tempFile;
        string projPath;

        IOleMessageFilter oldOleFilter = null;
        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(
      IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        public Installer(DTE dte)
        {
            // Registers this object as the filter and keeps the previously registered one in
            // oldOleFilter.
            CoRegisterMessageFilter(this, out oldOleFilter);

            this.dte = dte;
        }

        ~Installer()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            // Finalization is suppressed first, so Dispose runs at most once through the finalizer
            // path.
            GC.SuppressFinalize(this);

            if (dte != null)
            {
                // Passing false closes the solution without saving the temporary project.
                dte.Solution.Close(false);
                if (Marshal.IsComObject(dte))
                {
                    Marshal.ReleaseComObject(dte);
                }
            }

            // Passing null unregisters the filter. The collection and wait that follow let
            // lingering COM wrappers finalize before the folder is deleted.
            CoRegisterMessageFilter(null, out oldOleFilter);
            GC.Collect();
            GC.WaitForPendingFinalizers();

            if (projPath != null)
            {
                File.Delete(tempFile);
                // The folder may be missing if AddFromTemplate failed, hence the existence check.
                if (Directory.Exists(projPath))
                {
                    Directory.Delete(projPath, true);
                }
            }
        }

        /// <summary>
        /// The explicit interface implementation forwards to the public method.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Dispose();
        }

        public void Uninstall(string tabName, string path)
        {
            Window window = dte.Windows.Item(Constants.vsWindowKindToolbox);
            ToolBox toolbox = (ToolBox)window.Object;
            ToolBoxTab tab = null;

            // Tab names are compared exactly. If no tab matches, Uninstall changes nothing.
            foreach (ToolBoxTab t in toolbox.ToolBoxTabs)
            {
                if (t.Name == tabName)
                {
                    tab = t;
                    break;
                }
            }

            if (tab != null)
            {
                foreach (ToolBoxItem tbitem in tab.ToolBoxItems)
                {
                    // Install names items by file name only, so items are matched by the file name
                    // of path, given in full or not. Every item with that name is deleted.
                    if (tbitem.Name == Path.GetFileName(path))
                    {
                        tbitem.Delete();
                    }
                }
            }
        }

        public void Install(string tabName, string path)
        {
            // GetTempFileName also creates an empty .tmp file. Only its base name is reused, so
            // "tmp3F2A.tmp" gives a project folder "tmp3F2A" in the temp directory, separate from
            // that file. Dispose deletes both.
            tempFile = Path.GetTempFileName();
            string name = Path.GetFileNameWithoutExtension(tempFile);
            // GetTempPath ends with a directory separator, so simple concatenation gives a valid
            // folder path.
            projPath = string.Format(@"{0}{1}", Path.GetTempPath(), name);

            Solution2 solution = (Solution2)dte.Solution;
            string template = solution.GetProjectTemplate("WindowsApplication.zip", "CSharp");
            // Passing false adds the project to the open solution instead of replacing that
            // solution.
            solution.AddFromTemplate(template, projPath, name, false);

            Window window = dte.Windows.Item(Constants.vsWindowKindToolbox);
            ToolBox toolbox = (ToolBox)window.Object;
            ToolBoxTab tab = null;
            foreach (ToolBoxTab t in toolbox.ToolBoxTabs)
            {
                if (t.Name == tabName)
                {
                    tab = t;
                    break;
                }
            }
            if (tab == null)
            {
                // A missing tab is created, so installing into a new tab name needs no separate
                // step.
                tab = toolbox.ToolBoxTabs.Add(tabName);
            }
            tab.Activate();
            // The item is named by the file name alone but loaded from the full path. A relative
            // path resolves against the current directory.
            tab.ToolBoxItems.Add(Path.GetFileName(path), Path.GetFullPath(path), vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
        }

        /// <summary>
        /// Returning 0 accepts every incoming call.
        /// </summary>
        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            //Return the flag SERVERCALL_ISHANDLED.
            return 0;
        }

        /// <summary>
        /// dwRejectType 2 is SERVERCALL_RETRYLATER. Any other rejection returns -1, so the COM call
        /// fails with an error instead of retrying.
        /// </summary>
        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // Thread call was rejected, so try again.
            if (dwRejectType == 2)
            {
                // retry thread call at once, if return value >=0 & <100
                return 50;
            }
            // too busy; cancel call
            return -1;
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            //Return the flag PENDINGMSG_WAITDEFPROCESS.
            return 2;
        }
    }

    /// <summary>
    /// COM import of the OLE IMessageFilter interface by its IID. PreserveSig passes the int
    /// results straight back to COM as return codes.
    /// </summary>
    [ComImportAttribute(),
    InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown),
    Guid("00000016-0000-0000-C000-000000000046")]
    public interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(
            int dwCallType,
            IntPtr hTaskCaller,
            int dwTickCount,
            IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(
            IntPtr hTaskCallee,
            int dwTickCount,
            int dwRejectType);

        [PreserveSig]
        int MessagePending(
            IntPtr hTaskCallee,
            int dwTickCount,
            int dwPendingType);
    }
}
