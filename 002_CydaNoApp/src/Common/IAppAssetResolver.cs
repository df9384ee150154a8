/*
 * Contract for mapping asset paths to URIs, reading bytes and validating assets.
 */
namespace CydaNo.App.Common;

public interface IAppAssetResolver
{
    Uri Resolve(string relativePath);
    byte[] ReadAllBytes(string relativePath);
    void ValidateProductionAssets();
}
