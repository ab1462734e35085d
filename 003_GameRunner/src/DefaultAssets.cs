/*
 * Names the default asset root and turns asset names into trimmed relative paths with forward
 * slashes.
 */
namespace GameRunner;

public static class DefaultAssets {
  public const string Root = "default";

  public static string Clean(string name) => (name ?? "").Trim().Replace('\\', '/').TrimStart('/');
}
