namespace Velocity.Licensing;

/// <summary>The license states the app gates on at startup.</summary>
/// <remarks>
/// Sequenced explicitly on purpose: <see cref="Blocked"/> is a later addition and the earlier
/// four kept their original numbers, so a serialized status from before the addition still
/// deserializes into the value it always meant. New entries append; they never renumber.
/// </remarks>
public enum LicenseStatus
{
    /// <summary>
    /// Implicit values run 0 to 5 in declaration order, so default(LicenseStatus) is Valid.
    /// </summary>
    Valid,
    TrialValid,
    TrialExpired,
    RequiresActivation,

    /// <summary>
    /// A hard refusal: the release must not run at all.
    /// </summary>
    Blocked,

    /// <summary>
    /// A paid licence past its expiry date.
    /// </summary>
    Expired
}
