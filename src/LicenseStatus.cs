/*
 * Both enums number their members from zero, so NotActivated and None are the defaults.
 */
namespace Dravonix.Licencias.Cliente;
public enum LicenseStatus { NotActivated, Active, Trial, RequiresRevalidation, RevalidationOverdue, Expired, Revoked, Invalid }
public enum TokenProblem { None, Missing, Malformed, BadSignature, OtherMachine, OtherSoftware, Expired, NeedsRevalidation, RevalidationOverdue }
