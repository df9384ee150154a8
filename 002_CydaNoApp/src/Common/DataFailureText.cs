using CydaNo.Core.Errors;

namespace CydaNo.App.Common;

/// <summary>
/// The wording shown when data for a screen cannot be loaded, by failure kind; the subject names
/// what failed, for example "The product catalog".
/// </summary>
internal static class DataFailureText
{
    public static string Describe(CydaNoDataException exception, string subject) => exception.Kind switch
    {
        CydaNoDataFailureKind.Network =>
            "Check your internet connection and try again.",
        CydaNoDataFailureKind.Timeout =>
            $"{subject} took too long to load. Please try again.",
        CydaNoDataFailureKind.Http when exception.HttpStatusCode == 401 =>
            $"{subject} is temporarily unavailable. Please try again.",
        CydaNoDataFailureKind.InvalidResponse =>
            $"{subject} could not be read safely. Please try again.",
        _ => $"{subject} could not be loaded. Please try again."
    };
}
