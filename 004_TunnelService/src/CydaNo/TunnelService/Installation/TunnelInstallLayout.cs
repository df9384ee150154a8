namespace CydaNo.TunnelService.Installation;

/// <summary>
/// The layout an install step runs against; nothing reads any of its members yet, so it has none.
/// </summary>
public sealed class TunnelInstallLayout;
