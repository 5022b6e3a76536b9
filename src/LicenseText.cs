using System.Globalization;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Una frase de la explicación de la licencia, <b>por clave</b>.
/// </summary>
/// <remarks>
/// El paquete no trae texto traducido: trae claves y su argumento. Cada programa
/// consumidor traduce la clave a su idioma por dentro y da la frase entera.
/// </remarks>
public sealed record LicenseText(string Key, string? Argument = null)
{
    /// <summary>
    /// Completa la frase que el programa ya tradujo. Una frase dice «{0} está
    /// activado»; con un argumento, sale rellenada.
    /// </summary>
    public string Fill(string template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // With no argument the template is returned unchanged, so a literal brace in it never
        // reaches string.Format.
        return Argument is null ? template : string.Format(CultureInfo.CurrentCulture, template, Argument);
    }
}
