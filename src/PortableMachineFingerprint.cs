/*
 * Derives this machine's fingerprint by hashing its machine name, OS platform name and processor
 * count with MachineFingerprint.FromParts.
 */
using System.Globalization;

namespace Dravonix.Licencias.Cliente;

public sealed class PortableMachineFingerprint : IMachineFingerprint
{
    public string Compute()
    {
        return MachineFingerprint.FromParts(
            Environment.MachineName,
            Environment.OSVersion.Platform.ToString(),
            Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture));
    }
}
