/*
 * Static entry points that forward window opening, matching, refreshing and key resolution to a
 * shared handler table. Arguments are passed in an object array, and results and out values are
 * read back from it. GetLabel and GetId report the current document's file name and revision, or a
 * loaded string and -1 when there is none. GetCurrentDocument reads the document under a lock and,
 * when its directory differs from the last one seen, invokes the stored notification after
 * releasing the lock. Several methods end the process if a debugger is attached.
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class ValueWatcher
{
    private static LicenseDialogController m_licenseController;
    private static Action<string> m_directoryChangedNotification;
    private static readonly object lockObj = new object();
    private static string m_lastDirectory = string.Empty;

    static public void OpenWindow(System.Windows.Window wnd, Action<string> directoryChangedNotification)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        object[] args = new object[2];
        args[0] = wnd;
        args[1] = directoryChangedNotification;
        handlers.Execute(stream, "2@%gbeCE.%", args, null, null);
    }

    static public bool Matches(Func<IDocumentIo, bool> predicate)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        object[] args = new object[1];
        args[0] = predicate;
        return (bool)handlers.Execute(stream, "b6unQeCE.%", args, null, null);
    }

    static public void Refresh()
    {
        SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "MJC_oeCE.%", null, null, null);
    }

    static public string GetLabel()
    {
        if (Debugger.IsAttached)
        {
            Process.GetCurrentProcess().Kill();
        }
        IDocumentIo document = GetCurrentDocument();
        if (document == null)
        {
            return StringLookup.LoadString(-1634233934);
        }
        return document.GetFileName();
    }

    static public int GetId()
    {
        if (Debugger.IsAttached)
        {
            Process.GetCurrentProcess().Kill();
        }
        IDocumentIo document = GetCurrentDocument();
        if (document == null)
        {
            return -1;
        }
        return document.GetRevision();
    }

    static public bool TryResolve(string key, out string path, out ProjectEdition edition)
    {
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream stream = SharedResources.GetResourceStream();
        object[] args = new object[3];
        args[0] = key;
        args[1] = null;
        args[2] = default(ProjectEdition);
        // The handler fills args[1] and args[2] in place, and these are returned as the out
        // values.
        object result = handlers.Execute(stream, "auIu(eCE.%", args, null, null);
        path = (string)args[1];
        edition = (ProjectEdition)args[2];
        return (bool)result;
    }

    private static IDocumentIo GetCurrentDocument()
    {
        if (Debugger.IsAttached)
        {
            Process.GetCurrentProcess().Kill();
        }
        IDocumentIo document = null;
        bool changed = false;
        string directory = null;
        lock (lockObj)
        {
            // Without a controller the document stays null and callers take their fallback, a
            // loaded string or -1.
            if (m_licenseController != null)
            {
                document = m_licenseController.GetLicenseResult();
                directory = document.GetDirectory();
                if (directory != m_lastDirectory)
                {
                    m_lastDirectory = directory;
                    changed = true;
                }
            }
        }
        // The notification runs outside the lock, so the callback doesn't hold it while other
        // threads wait.
        if (changed)
        {
            m_directoryChangedNotification(directory);
        }
        return document;
    }
}
