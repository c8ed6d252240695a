// Stand-in for the sales server's activation-key check (LicenseVerificationForSalesAPI) and the key's
// types, not in the tree: the key format and its check are unknown, so no key verifies.
using System;

namespace telriNor.License
{
    /// <summary>
    /// Kinds of licence a sales activation key carries; 0 is no kind.
    /// </summary>
    internal enum LicenseType : short { Free = 1, Trial, Commerical, Full }

    /// <summary>
    /// The characters an activation key may be written with besides its code.
    /// </summary>
    internal static class ProudctCharacters
    {
        public const String Separator = "-";
        public const String Space = " ";
        // The product (3D-Capture) as a key spells it once the separators are stripped.
        public const String ProudctNameCapitalized = "3DCapture";
        public const String ProudctNameSmall = "3dcapture";
    }

    /// <summary>
    /// Verifies a sales activation key. The key format and its check are not part of the source, so
    /// no key verifies.
    /// </summary>
    internal static class LicenseVerificationForSalesAPI
    {
        public sealed class Result
        {
            public bool True;
            public ProjectEdition LicensePacket;
            public int FPF;
            public int Due;
        }

        public static Result VerifyActivation(String activationKey, double licenseAge)
        {
            return new Result();
        }
    }
}
