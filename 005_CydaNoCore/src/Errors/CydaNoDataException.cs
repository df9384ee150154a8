/*
 * Carries a failure kind and an optional HTTP status for CydaNo data requests. The message is a
 * fixed text chosen by kind, not taken from the failure itself. Any kind without its own arm falls
 * back to a generic message, and the inner exception is kept for details.
 */
namespace CydaNo.Core.Errors;

public sealed class CydaNoDataException(
    CydaNoDataFailureKind kind,
    int? httpStatusCode = null,
    Exception? innerException = null)
    : Exception(GetSafeMessage(kind), innerException)
{
    public CydaNoDataFailureKind Kind { get; } = kind;

    public int? HttpStatusCode { get; } = httpStatusCode;

    private static string GetSafeMessage(CydaNoDataFailureKind kind) =>
        kind switch
        {
            CydaNoDataFailureKind.Network =>
                "The CydaNo service could not be reached.",
            CydaNoDataFailureKind.Timeout =>
                "The CydaNo service request timed out.",
            CydaNoDataFailureKind.Http =>
                "The CydaNo service returned an unsuccessful status code.",
            CydaNoDataFailureKind.InvalidResponse =>
                "The CydaNo service returned an invalid response.",
            _ => "The CydaNo data request failed."
        };
}
