/*
 * Single-method contract: Compute takes no arguments and returns a string.
 */
namespace Dravonix.Licencias.Cliente;
public interface IMachineFingerprint { string Compute(); }
