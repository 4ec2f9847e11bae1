/*
 * Checks that an unrecognised build is refused up front. A temporary game root gets a metadata
 * file and a GameAssembly.dll holding arbitrary text. Load must log the unsupported-pair error and
 * create no telemetry folder. Validate must fail with profile "unsupported" and still report the
 * lowercase hex SHA-256 of GameAssembly.dll as the fingerprint.
 */
using System.Security.Cryptography;
using BepInEx;
using SiNiSistarCompatibility;
using SiNiSistarDGLab;

public class BuildCheckTests
{
    [Fact]
    public void UnknownBuildIsRefusedBeforeAnythingStarts()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var metadata = Path.Combine(root, "SiNiSistar2_Data/il2cpp_data/Metadata/global-metadata.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(metadata)!);
        File.WriteAllText(metadata, "metadata");
        File.WriteAllText(Path.Combine(root, "GameAssembly.dll"), "not the game");
        Paths.GameRootPath = root;
        var output = new StringWriter(); var console = Console.Out; Console.SetOut(output);
        // Console output is captured so the error line can be matched, and the finally puts the
        // real writer back even when Load throws.
        try { new Plugin().Load(); } finally { Console.SetOut(console); }
        Assert.Matches(@"\[Error.*\] Unsupported game/metadata pair\. No game hooks were installed\.", output.ToString());
        Assert.False(Directory.Exists(Path.Combine(Paths.PluginPath, "SiNiSistarDGLab", "telemetry")));
        Assert.False(BuildCompatibility.Validate(root, out var fingerprint, out var profile));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "GameAssembly.dll")))).ToLowerInvariant(), fingerprint);
        Assert.Equal("unsupported", profile);
    }
}
