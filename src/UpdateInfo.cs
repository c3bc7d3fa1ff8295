namespace SoldeRio;

/// <summary>An available update: its version and the verified manifest it came from.</summary>
internal sealed record UpdateInfo(Version Version, FsCSDMO.SignedUpdateManifest Manifest);
