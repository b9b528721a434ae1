namespace Welnovo.Commander.Services;

public static class InstallInfo
{
    /// <summary>
    /// True only in the Mac App Store build: macOS sets the container variable for sandboxed apps.
    /// </summary>
    public static bool IsMacAppSandbox { get; } =
        OperatingSystem.IsMacOS() && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID"));
}
