namespace Beldefen.Tests;

static class Temp
{
    /// <summary>A new empty folder for one test.</summary>
    public static string Folder() => Directory.CreateTempSubdirectory("beldefen-test-").FullName;
}
