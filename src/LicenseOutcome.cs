using Dravonix.Licencias.Cliente.Dtos;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// El resultado de una llamada al servidor. El código <see cref="Result"/> es la
/// fuente única con que toda superficie decide el mensaje y el tono.
/// <see cref="Reached"/> separa "el servidor rechazó" de "no había servidor".
/// </summary>
/// <param name="Response">Solo cuando el servidor respondió con un éxito.</param>
public sealed record LicenseOutcome(
    int Result,
    ActivationResponse? Response,
    string Message,
    bool Reached,
    TimeSpan? RetryAfter = null,
    LicenseText? Text = null)
{
    /// <summary>
    /// Una licencia utilizable sale de dos códigos, y ninguna otra superficie
    /// vuelve a preguntar.
    /// </summary>
    public bool IsSuccess => Reached && Result is 1 or 7;

    /// <summary>El estado sin servidor. Determinista: mismos datos, mismo mensaje.</summary>
    public static LicenseOutcome Offline(LicenseText text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Result 0 with Reached false keeps IsSuccess false. Message carries the text key, so the
        // same key always produces the same message.
        return new(0, null, text.Key, Reached: false, Text: text);
    }
}
