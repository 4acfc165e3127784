/*
 * Holds the application's version string as a compile-time constant.
 */
namespace RaftNavigator {
 public static class BuildInfo { public const string Version = "1.4.1"; }
}
