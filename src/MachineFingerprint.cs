using System.Security.Cryptography;
using System.Text;

namespace Dravonix.Licencias.Cliente;

/// <summary>
/// Convierte datos de una máquina en una huella estable.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// SHA-256 is 32 bytes, which is 64 hex characters.
    /// </summary>
    public const int Length = 64;

    /// <summary>
    /// Combina en orden las partes no vacías con un separador, tras recortarlas y
    /// pasarlas a mayúsculas, y devuelve el SHA-256 en hexadecimal en minúsculas.
    /// </summary>
    public static string FromParts(params string[] parts)
    {
        ArgumentNullException.ThrowIfNull(parts);

        // Blank parts are dropped before joining, so ("a", "", "b") and ("a", "b") both hash
        // "A|B". Trimming and upper-casing make " pc1 " and "PC1" agree.
        var canonical = string.Join('|', parts
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim().ToUpperInvariant()));

        // Convert.ToHexString emits upper case; lowering it is what IsWellFormed expects.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>True cuando el texto tiene el formato exacto de esta huella.</summary>
    public static bool IsWellFormed(string value) =>
        value is { Length: Length } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
