/*
 * Classifies data request failures; a default value counts as Network.
 */
namespace CydaNo.Core.Errors;

public enum CydaNoDataFailureKind
{
    Network = 0,
    Timeout,
    Http,
    InvalidResponse
}
