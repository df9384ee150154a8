/*
 * Turns raw configuration text into a ValidatedWireGuardConfiguration for tunnel start.
 */
using CydaNo.Core.Vpn;

namespace CydaNo.Core.Abstractions;

public interface IWireGuardConfigurationValidator
{
    ValidatedWireGuardConfiguration Validate(string configurationText);
}
