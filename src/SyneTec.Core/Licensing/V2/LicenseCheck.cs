namespace SyneTec.Core.Licensing.V2;

/// <summary>
/// Outcome of a local license verification.
/// </summary>
public enum LicenseCheck
{
    /// <summary>
    /// Valid has value zero, so it is the enum's default value.
    /// </summary>
    Valid,
    WrongDevice,
    Expired,
    LeaseExpired,
    ClockRolledBack,
    NotYetValid,
}
