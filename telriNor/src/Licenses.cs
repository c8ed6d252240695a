/*
 * Routes licensing operations (configuration, key validation and parsing, subscription, version
 * and message formatting) through one dispatcher. Most methods fetch the shared OpcodeHandlerTable
 * and resource stream from SharedResources, pass their own fixed opcode string with their
 * arguments packed in an object array, and cast the returned object to their declared type.
 * GetEntryPoint loads a backend assembly once under a lock by chaining four helpers, each itself a
 * dispatched call, and caches the resulting MethodInfo. LicenseInfo turns raw strings into status
 * and edition enums and interprets the seat count, with int.MinValue marking an unlimited licence.
 * ProjectViewFactory is a calibration step that changes only the problem object it creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal static partial class AssemblyBridge
{
    #region Attributes

    /// <summary>
    /// Cached result of GetEntryPoint. It stays null until the first load returns a method, and it
    /// is written only while mutex is held.
    /// </summary>
    private static MethodInfo licenseEntryPoint = null;
    private static Action releaseCallback;
    /// <summary>
    /// Guards the load and assignment of licenseEntryPoint, so concurrent first calls load the
    /// backend only once.
    /// </summary>
    private static readonly object mutex = new Object();

    #endregion

    #region Public Methods

    public static void Configure(string firstname, Version appVersion, Uri buyUri)
    {
        // The handler table and resource stream are fetched fresh on each call. The two trailing
        // nulls go to Execute unchanged, and any result is discarded.
        OpcodeHandlerTable handlers = SharedResources.GetSharedStore();
        Stream resource = SharedResources.GetResourceStream();
        string opcode = "I-&r2eCE.%";
        object[] args = new object[] { firstname, appVersion, buyUri };
        handlers.Execute(resource, opcode, args, null, null);
    }

    public static LicenseInfo GetLicense()
    {
        // The cast throws InvalidCastException if the handler returns anything other than a
        // LicenseInfo. A null result passes through as null.
        return (LicenseInfo)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "d-oQ;eCE.%", null, null, null);
    }

    private static void RaiseLicenseUpdateRequest(Exception ex)
    {
    }

    public static string FormatMessage(bool express, string first, string last, string email)
    {
        return (string)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "L7d&KeCE.%", new object[] { express, first, last, email }, null, null);
    }

    public static string CombinePaths(string key, string email)
    {
        return (string)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "++`\"peCE.%", new object[] { key, email }, null, null);
    }

    public static void Reset()
    {
        SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "=4#OMeCE.%", null, null, null);
    }

    public static string GetVersion()
    {
        return (string)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "<fGV]eCE.%", null, null, null);
    }

    public static KeyValuePair<bool, string> ValidateKey(string key)
    {
        // This unboxes the result, so a null or differently typed result throws rather than
        // yielding a default pair.
        return (KeyValuePair<bool, string>)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "*E:VAeCE.%", new object[] { key }, null, null);
    }

    #endregion

    #region License Specification

    public static Action Subscribe(string key, Action<bool, string> tellResult)
    {
        // Both the key and the callback go to the handler, and the Action it returns is handed
        // back to the caller as is.
        return (Action)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "GZiVLeCE.%", new object[] { key, tellResult }, null, null);
    }

    public static bool TryParseKey(string licenseFilename, out string key, out ushort addOnMask)
    {
        // Slot 2 starts as a boxed ushort zero, so the later unboxing cast to ushort succeeds even
        // if the handler leaves it untouched.
        object[] args = new object[] { licenseFilename, null, (ushort)0 };
        object result = SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "'LC=%eCE.%", args, null, null);
        // The out values are read back from slots 1 and 2 of the same array after the call, so
        // whatever the handler stores there becomes key and addOnMask. If it stores nothing, key
        // is null and addOnMask is 0.
        key = (string)args[1];
        addOnMask = (ushort)args[2];
        return (bool)result;
    }

    #endregion

    #region Helper Functions

    private static MethodInfo GetEntryPoint()
    {
        // Ends the current process at once when a debugger is attached, before taking the lock or
        // loading anything.
        if (System.Diagnostics.Debugger.IsAttached)
            System.Diagnostics.Process.GetCurrentProcess().Kill();

        lock (mutex)
        {
            // Checked inside the lock, so a thread that waited on mutex sees the cached value and
            // skips the load. If the chain yields null, the next call repeats the whole load.
            if (licenseEntryPoint == null)
            {
                // load the implementation backend
                using (Stream licenseBackend = OpenBackendStream())
                {
                    // The stream stays open through the whole chain and is disposed by the using
                    // block only after the entry method is found.
                    byte[] licenseBackendData = ReadBackendData(licenseBackend);
                    Assembly libReconstruction = LoadBackendAssembly(licenseBackendData);
                    // get its type
                    Type licenseProviderType = FindProviderType(libReconstruction);
                    // get its main function
                    licenseEntryPoint = FindEntryMethod(licenseProviderType);
                }
            }
        } // lock mutex
        return licenseEntryPoint;
    }

    private static Hashtable SendInstruction(string instruction, Hashtable hashtable)
    {
        return (Hashtable)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "++2YkeCE.%", new object[] { instruction, hashtable }, null, null);
    }

    private static Stream OpenBackendStream()
    {
        return (Stream)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "U1i-0eCE.%", null, null, null);
    }

    private static byte[] ReadBackendData(Stream licenseBackend)
    {
        return (byte[])SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "JK!+keCE.%", new object[] { licenseBackend }, null, null);
    }

    private static Assembly LoadBackendAssembly(byte[] licenseBackendData)
    {
        return (Assembly)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "&.[:CeCE.%", new object[] { licenseBackendData }, null, null);
    }

    private static Type FindProviderType(Assembly libReconstruction)
    {
        return (Type)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "/i)#0eCE.%", new object[] { libReconstruction }, null, null);
    }

    private static MethodInfo FindEntryMethod(Type licenseProviderType)
    {
        return (MethodInfo)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "$n'WXeCE.%", new object[] { licenseProviderType }, null, null);
    }

    #endregion

    /// <summary>
    /// Read-only snapshot of a licence. Status and edition are parsed once in the constructor, and
    /// the seat count carries meaning through its sign and the int.MinValue sentinel.
    /// </summary>
    public sealed class LicenseInfo
    {
        public readonly LicenseStatus Licensee;
        public readonly LicenseEdition Edition;
        public readonly int Seats;
        public readonly string Key;

        public LicenseInfo(string licensee, string edition, int seats, string key)
        {
            // The licensee string is converted to a LicenseStatus through the dispatcher rather
            // than kept as a name.
            Licensee = ParseStatus(licensee);
            Edition = ParseEdition(edition);
            Seats = seats;
            Key = key;
        }

        private static LicenseStatus ParseStatus(string value)
        {
            return (LicenseStatus)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), ">2Ii^eCE.%", new object[] { value }, null, null);
        }

        private static LicenseEdition ParseEdition(string value)
        {
            return (LicenseEdition)SharedResources.GetSharedStore().Execute(SharedResources.GetResourceStream(), "ZffokeCE.%", new object[] { value }, null, null);
        }

        public bool IsBounded()
        {
            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Process.GetCurrentProcess().Kill();

            // Any positive count returns false, and so does int.MinValue. For example, Seats 5
            // gives false, 0 gives true, -3 gives true and int.MinValue gives false.
            if (Seats > 0)
                return false;
            return Seats != int.MinValue;
        }

        public bool IsUnlimited()
        {
            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Process.GetCurrentProcess().Kill();

            // int.MinValue is the sentinel for an unlimited seat count, which is why IsBounded
            // excludes it.
            return Seats == int.MinValue;
        }

        public bool HasKey()
        {
            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Process.GetCurrentProcess().Kill();

            // Null and empty keys both count as no key.
            return !string.IsNullOrEmpty(Key);
        }

        // The activation wizard's view of the licence: this bridge keeps no activation state of
        // its own, so there is no activation string, no local licence file and no retry.

        public string ActivationString
        {
            get { return null; }
        }

        public double Age
        {
            get { return 0; }
        }

        public bool HasLocalLicenseFile()
        {
            return false;
        }

        public bool ShouldTryAgainToSetAnswer()
        {
            return false;
        }
    }

    // license type
    public enum LicenseEdition { None = 0, Express = 1, Basic = 2, Standard = 3 };

    // license state; Unlicensed is the default
    public enum LicenseStatus { Unlicensed, Free, Trial, Commercial, Full, Production };
}

/// <summary>
/// Reuses every setting of CameraCalibrationStep unchanged and differs only in the calibration
/// problem it builds.
/// </summary>
internal sealed class ProjectViewFactory : CameraCalibrationStep
{
    public ProjectViewFactory(telriNor.MotionCapture.Project project, CharacterModel host, int frameUpdateInterval, float errorThreshold, bool prefilterFrames)
        : base(project, host, frameUpdateInterval, errorThreshold, prefilterFrames)
    {
    }

    protected override CalibrationProblem CreateCalibrationProblem()
    {
        // project, host and cameraIndices come from the base class. The tracker receives the
        // host's GraphicsDevice rather than the host itself.
        return new CoarseStepTracker(project, host.GraphicsDevice, cameraIndices);
    }
}
