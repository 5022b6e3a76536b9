namespace Dravonix.Licencias.Cliente;

/// <summary>
/// La decisión que toda superficie del software toma sobre una licencia, en un
/// solo punto. Son propiedades del estado y no decisiones de ninguna ventana.
/// </summary>
public static class LicenseGuard
{
    /// <summary>Si el software se puede usar con este estado.</summary>
    public static bool CanOpenSession(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // RequiresRevalidation still opens a session; only RevalidationOverdue and worse block it.
        return state.Status is LicenseStatus.Active
            or LicenseStatus.Trial
            or LicenseStatus.RequiresRevalidation;
    }

    /// <summary>
    /// La razón por la que no se puede usar el software, sin clave ni mensaje.
    /// <c>null</c> cuando sí se puede — <c>RequiresRevalidation</c> todavía abre,
    /// y el aviso es <see cref="ShouldWarn"/>, no este.
    /// </summary>
    public static LicenseText? Reason(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Active, Trial and RequiresRevalidation fall through to null, matching CanOpenSession.
        return state.Status switch
        {
            LicenseStatus.NotActivated => new LicenseText("LicReasonNotActivated", null),
            LicenseStatus.RevalidationOverdue => new LicenseText("LicReasonOverdue", null),
            LicenseStatus.Expired => new LicenseText("LicReasonExpired", null),
            LicenseStatus.Revoked => new LicenseText("LicReasonRevoked", null),
            LicenseStatus.Invalid => new LicenseText("LicReasonInvalid", null),
            _ => null,
        };
    }

    /// <summary>Si el mostrador debe avisar ya, aunque todavía se trabaje.</summary>
    public static bool ShouldWarn(LicenseState state, DateTimeOffset now, LicenseOptions options)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);

        // Only trials warn. A trial with no days-left value never warns. For example, with
        // WarnDaysLeft 3, a trial that has 3 days left warns.
        return state.Status == LicenseStatus.Trial
            && state.DaysLeft(now) is { } days
            && days <= options.WarnDaysLeft;
    }
}
