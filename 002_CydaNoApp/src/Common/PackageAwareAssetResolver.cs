/*
 * Maps "Assets/..." relative paths to files under a base directory and checks that a fixed list of
 * required assets exists and looks well-formed. Resolve and ReadAllBytes both run the path through
 * Normalize and then GetPhysicalPath. As a result, a malformed path throws ArgumentException, and
 * a missing file or one outside the base directory throws FileNotFoundException. When packaged,
 * Resolve returns an ms-appx URI, and otherwise it returns a file URI. ValidateProductionAssets
 * chooses a header check by file extension and stops at the first failure.
 */
using System.IO;
using System.Xml;
using CydaNo.Infrastructure.Windows;

namespace CydaNo.App.Common;

public sealed class PackageAwareAssetResolver : IAppAssetResolver
{
    /// <summary>
    /// These entries are already in normalized form and go straight to GetPhysicalPath without
    /// passing through Normalize.
    /// </summary>
    private static readonly string[] ProductionAssets =
    [
        "Assets/Brand/cydano_horizon.png",
        "Assets/Brand/cydano_logo_clean.png",
        "Assets/Brand/cydano_orb_logo.png",
        "Assets/Square44x44Logo.targetsize-24_altform-unplated.png",
        "Assets/StoreLogo.png",
        "Assets/Square44x44Logo.scale-200.png",
        "Assets/CydaNo.ico",
        "Assets/Flags/fr.svg",
        "Assets/Flags/it.svg",
        "Assets/Flags/es.svg",
        "Assets/Flags/gb.svg",
        "Assets/Flags/us.svg"
    ];

    private readonly string _baseDirectory;
    private readonly bool _packaged;

    public PackageAwareAssetResolver(string? baseDirectory = null, bool? packaged = null)
    {
        _baseDirectory = Path.GetFullPath(baseDirectory ?? AppContext.BaseDirectory);
        // When not given, packaging comes from WindowsLocalSettings.HasPackageIdentity().
        _packaged = packaged ?? WindowsLocalSettings.HasPackageIdentity();
    }

    public Uri Resolve(string relativePath)
    {
        var normalized = Normalize(relativePath);
        // This runs even in the packaged case, so a missing file throws here before any ms-appx
        // URI is built.
        var physicalPath = GetPhysicalPath(normalized);
        if (!_packaged)
        {
            return new Uri(physicalPath, UriKind.Absolute);
        }
        return new Uri($"ms-appx:///{normalized}", UriKind.Absolute);
    }

    public byte[] ReadAllBytes(string relativePath)
    {
        return File.ReadAllBytes(GetPhysicalPath(Normalize(relativePath)));
    }

    public void ValidateProductionAssets()
    {
        foreach (var asset in ProductionAssets)
        {
            var physicalPath = GetPhysicalPath(asset);
            if (asset.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                ValidatePng(physicalPath);
            }
            else if (asset.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                ValidateSvg(physicalPath);
            }
            else
            {
                // Any extension other than .png or .svg gets the ICO check. In this list that
                // means only the .ico entry.
                ValidateIco(physicalPath);
            }
        }
    }

    private string GetPhysicalPath(string normalized)
    {
        var combined = Path.GetFullPath(Path.Combine(
            _baseDirectory,
            normalized.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling directory from passing. For example, "C:\App2\x"
        // does not start with "C:\App\".
        var prefix = _baseDirectory.TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // Escaping the base directory and a missing file deliberately produce the same exception.
        if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(combined))
        {
            throw new FileNotFoundException("A required application asset is unavailable.");
        }
        return combined;
    }

    private static string Normalize(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ArgumentException("An asset path is required.", nameof(relativePath));
        }
        // "\Assets\Flags\fr.svg" becomes "Assets/Flags/fr.svg". The prefix check is
        // case-sensitive, so "assets/x.png" is rejected.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        // Splitting rejects "Assets//x.png" and a trailing "Assets/" (both produce an empty
        // segment), as well as any "." or ".." segment.
        if (!normalized.StartsWith("Assets/", StringComparison.Ordinal)
            || normalized.Split('/').Any(part =>
                part is "" or "." or ".."))
        {
            throw new ArgumentException("The asset path is invalid.", nameof(relativePath));
        }
        return normalized;
    }

    private static void ValidatePng(string path)
    {
        Span<byte> signature = stackalloc byte[8];
        using var stream = File.OpenRead(path);
        // A file shorter than eight bytes fails here just as a wrong signature does.
        if (stream.Read(signature) != signature.Length
            || !signature.SequenceEqual(new byte[]
            {
                137, 80, 78, 71, 13, 10, 26, 10
            }))
        {
            throw new InvalidDataException("A required PNG asset could not be decoded.");
        }
    }

    private static void ValidateSvg(string path)
    {
        // DTDs are prohibited and no resolver is set, so no external entities or documents are
        // loaded while parsing.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        using var reader = XmlReader.Create(path, settings);
        while (reader.Read())
        {
            // Only the first element is checked. Its local name must be svg in any case, so a
            // prefixed root also passes. Parsing stops right after it.
            if (reader.NodeType == XmlNodeType.Element)
            {
                if (!string.Equals(
                    reader.LocalName,
                    "svg",
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("A required SVG asset could not be decoded.");
                }
                return;
            }
        }
        // Reached when the document contains no element at all.
        throw new InvalidDataException("A required SVG asset could not be decoded.");
    }

    private static void ValidateIco(string path)
    {
        Span<byte> header = stackalloc byte[6];
        using var stream = File.OpenRead(path);
        // The header must be 0, 0, 1, 0, then a byte of at least 2, then 0. A file shorter than
        // six bytes also fails.
        if (stream.Read(header) != header.Length || header[0] != 0
            || header[1] != 0 || header[2] != 1 || header[3] != 0
            || header[4] < 2 || header[5] != 0)
        {
            throw new InvalidDataException("The application icon could not be decoded.");
        }
    }
}
