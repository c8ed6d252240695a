using System;
using System.Collections.Generic;
using LicenseEdition = AssemblyBridge.LicenseEdition;

/// <summary>
/// An edition of the product.
/// </summary>
internal sealed class ProjectEdition {

    /// <summary>
    /// The name of the edition.
    /// </summary>
    public readonly string DisplayName;

    /// <summary>
    /// The key by which the edition is looked up.
    /// </summary>
    public readonly string Key;

    /// <summary>
    /// The license tier of the edition.
    /// </summary>
    public readonly LicenseEdition Tier;

    /// <summary>
    /// The add-on license of the edition; or <see cref="LicenseEdition.None"/> if there is none.
    /// </summary>
    public readonly LicenseEdition Addon;

    /// <summary>
    /// The kind of sales licence (<see cref="telriNor.License.LicenseType"/>) of the edition; 0 for
    /// none, as no edition here comes from a sales key.
    /// </summary>
    public readonly short Type;

    /// <summary>
    /// The constructor is private and the class sealed, so the static fields below are the only
    /// instances and editions can be compared by reference.
    /// </summary>
    private ProjectEdition(string displayName, string key,
        LicenseEdition tier, LicenseEdition addon) {
        this.DisplayName = displayName;
        this.Key = key;
        this.Tier = tier;
        this.Addon = addon;
    }

    /// <summary>
    /// Edition returned when no key matches.
    /// </summary>
    public static readonly ProjectEdition Unknown = new ProjectEdition(StringLookup.LoadString(-1634232335), StringLookup.LoadString(-1634232373), LicenseEdition.None, LicenseEdition.None);

    public static readonly ProjectEdition Free = new ProjectEdition(StringLookup.LoadString(-1634232368), String.Empty, LicenseEdition.Standard, LicenseEdition.None);

    public static readonly ProjectEdition ExpressEdition = new ProjectEdition(StringLookup.LoadString(-1634232783), StringLookup.LoadString(-1634232821), LicenseEdition.Express, LicenseEdition.None);

    public static readonly ProjectEdition BasicEdition = new ProjectEdition(StringLookup.LoadString(-1634232816), StringLookup.LoadString(-1634232724), LicenseEdition.Basic, LicenseEdition.None);

    public static readonly ProjectEdition StandardEdition = new ProjectEdition(StringLookup.LoadString(-1634232715), StringLookup.LoadString(-1634232756), LicenseEdition.Standard, LicenseEdition.None);

    public static readonly ProjectEdition StandardWithBasic = new ProjectEdition(StringLookup.LoadString(-1634232747), StringLookup.LoadString(-1634232642), LicenseEdition.Standard, LicenseEdition.Basic);

    public static readonly ProjectEdition BasicWithExpress = new ProjectEdition(StringLookup.LoadString(-1634232697), StringLookup.LoadString(-1634232605), LicenseEdition.Basic, LicenseEdition.Express);

    public static readonly ProjectEdition StandardWithExpress = new ProjectEdition(StringLookup.LoadString(-1634232600), StringLookup.LoadString(-1634232621), LicenseEdition.Standard, LicenseEdition.Express);

    /// <summary>
    /// Lookup order: the first edition with a matching key wins. Unknown is left out because it is
    /// the fallback.
    /// </summary>
    private static readonly IEnumerable<ProjectEdition> Editions = new[] { Free, ExpressEdition, BasicEdition, StandardEdition, StandardWithBasic, BasicWithExpress, StandardWithExpress };

    /// <summary>
    /// Reads an edition from its key.
    /// If the key does not represent any edition, <see cref="Unknown"/> is returned.
    /// </summary>
    public static ProjectEdition FromKey(string key) {
        ProjectEdition result = Unknown;
        // A null key is treated as an empty string, so it matches Free, whose key is String.Empty,
        // rather than returning Unknown.
        var keyValue = key ?? String.Empty;
        foreach (var edition in Editions) {
            // String == compares ordinally, so keys must match exactly, including case.
            if (edition.Key == keyValue) {
                result = edition;
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Checks if this edition includes an add-on license.
    /// </summary>
    public bool HasAddon() {
        return Addon != LicenseEdition.None;
    }

    /// <summary>
    /// Checks if the passed in edition is the add-on license of this edition.
    /// </summary>
    public bool HasTier(LicenseEdition edition) {
        // Only the add-on is compared, never Tier. HasTier(LicenseEdition.None) is therefore true
        // for every edition without an add-on.
        return edition == Addon;
    }

    public override string ToString() {
        return DisplayName;
    }
}
