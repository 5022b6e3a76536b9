namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Lo que la aplicación debe poder <b>decir</b> en cada momento. Es un registro
/// de datos sin evento alguno: la presentación lo observa, lo pinta y se acabó.
/// </summary>
/// <param name="Status">La licencia que se aplica.</param>
/// <param name="Payload">Lo que certificó el servidor, si llegó a certificar algo.</param>
/// <param name="Message">
/// Razón legible del estado, para un diálogo. No es un código interno.
/// </param>
/// <param name="IsTrial">
/// La licencia aceptada es de PRUEBA.
/// </param>
/// <param name="MaxActivations">Equipos a la vez que permite la llave.</param>
/// <param name="ActiveDevices">Equipos que la tienen ahora mismo.</param>
/// <param name="Text">
/// La explicación, <b>por clave y parámetro</b>: cada programa la traduce a su
/// idioma por dentro.
/// </param>
/// <param name="KeySuffix">Sufijo que identifica la llave sin mostrarla entera.</param>
public sealed record LicenseState(
    LicenseStatus Status,
    LicensePayload? Payload = null,
    string Message = "",
    bool IsTrial = false,
    int MaxActivations = 0,
    int ActiveDevices = 0,
    LicenseText? Text = null,
    string KeySuffix = "")
{
    /// <summary>El valor de partida: aún no se ha comprobado nada.</summary>
    public static LicenseState None { get; } = new(LicenseStatus.NotActivated);

    /// <summary>Cuándo deja de valer, para mostrarlo en Ayuda → Acerca de.</summary>
    public DateTimeOffset? ExpiresUtc => Payload?.Exp;

    /// <summary>Días que quedan, a partir de un reloj concreto (facilita la prueba).</summary>
    public int? DaysLeft(DateTimeOffset now) =>
        Payload?.Exp is null ? null : Math.Max(0, (int)Math.Ceiling((Payload.Exp.Value - now).TotalDays));

    /// <summary>
    /// El titular que certificó el servidor, para Ayuda → Acerca de. Puede ir
    /// vacío si aún no hay licencia aceptada.
    /// </summary>
    public string Holder => Payload?.Cli ?? string.Empty;

    /// <summary>
    /// Cuántos días enteros dura la licencia, para que Ayuda → Acerca de pueda
    /// dar el desglose «días transcurridos + días restantes = duración total».
    /// </summary>
    /// <remarks>
    /// Sale de <c>exp − emi</c>, así que no depende del reloj: son dos fechas de
    /// la propia licencia. <c>null</c> si no había licencia aceptada. Nunca sale
    /// menos de 1.
    /// </remarks>
    public int? TotalDays => Payload is { Emi: { } emi, Exp: { } exp }
        ? Math.Max(1, (int)Math.Ceiling((exp - emi).TotalDays))
        : null;
}
