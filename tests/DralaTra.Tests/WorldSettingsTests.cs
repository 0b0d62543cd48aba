/*
 * Checks PalworldSettingsEditorService saves on an installed server's settings file. A changed
 * value must be written with a backup of the old file and every other byte kept, and an
 * out-of-range value must leave the file untouched with no backup.
 */
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class WorldSettingsTests
{
    [Fact]
    public async Task AChangedValueIsSavedWithABackupAndEveryOtherByteKept()
    {
        using var setup = new ServerSetup();
        await setup.InstallAsync();
        var path = setup.Server.GetSettingsFilePath();
        var original = File.ReadAllText(path);

        var document = await setup.Editor.LoadAsync(path);
        // "2.5" is expected to be stored as 2.500000, the six-decimal form the file already uses.
        document.Set("ExpRate", "2.5");
        await setup.Editor.SaveAsync(path, document);

        var saved = File.ReadAllText(path);
        // The whole saved text must equal the original with only that one value replaced.
        Assert.Equal(original.Replace("ExpRate=1.000000", "ExpRate=2.500000"), saved);
        Assert.Equal("2.500000", setup.Editor.Load(path).Get("ExpRate"));
        // Exactly one backup file matching the .bak. pattern is expected, holding the original
        // content.
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "PalWorldSettings.ini.bak.*"));
        Assert.Equal(original, File.ReadAllText(backup));
    }

    [Fact]
    public async Task AnOutOfRangeValueIsRefusedAndTheFileStaysAsItWas()
    {
        using var setup = new ServerSetup();
        await setup.InstallAsync();
        var path = setup.Server.GetSettingsFilePath();
        var original = File.ReadAllText(path);

        var document = setup.Editor.LoadDocument(path);
        // 65 is expected to be outside the allowed player count, so the save fails.
        document.Set("ServerPlayerMaxNum", "65");
        var error = Assert.Throws<InvalidOperationException>(() => setup.Editor.SaveDocument(path, document));

        Assert.Contains("최대 접속 인원", error.Message);
        // The refusal comes before any write, so the file is unchanged and no backup exists.
        Assert.Equal(original, File.ReadAllText(path));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.bak.*"));
    }
}
