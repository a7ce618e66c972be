using InstrumentStudio.Core.Hardware;

namespace InstrumentStudio.Tests;

public class FirmwareBackupTests
{
    const string FlashId = "esptool.py v4.7\r\nChip is ESP32-S3 (QFN56) (revision v0.2)\r\nMAC: 10:91:A8:23:9B:40\r\nDetected flash size: 8MB\r\n";

    [Fact]
    public void ABackupIsNamedForTheBoardReadWholeAndRefusedOnRestoreWhenItNoLongerMatchesItsRecord()
    {
        var chip = FirmwareBackup.ParseFlashId(FlashId);
        Assert.Equal(("ESP32-S3", "10:91:a8:23:9b:40", 8L * 1024 * 1024), (chip.Chip, chip.Mac, chip.FlashSize));
        Assert.Equal("--port COM7 --baud 921600 read_flash 0x0 0x800000 x.bin", FirmwareBackup.ReadFlashArgs("COM7", chip.FlashSize, "x.bin", 921600));

        using var dir = new TempFolder();
        var bin = Path.Combine(dir.Path, FirmwareBackup.FileName("Left panel #2", chip.Mac, new DateTime(2025, 3, 4, 5, 6, 7)));
        Assert.Equal("Left_panel_2-1091a8239b40-20250304-050607.bin", Path.GetFileName(bin));
        File.WriteAllBytes(bin, new byte[8192]);
        FirmwareBackup.WriteSidecar(bin, FirmwareBackup.MakeInfo("Left panel #2", "COM7", chip with { FlashSize = 8192 }, bin, DateTimeOffset.Now));
        Assert.Null(FirmwareBackup.CheckRestoreFile(bin));

        File.WriteAllBytes(bin, Enumerable.Repeat((byte)1, 8192).ToArray());
        Assert.Contains("checksum", FirmwareBackup.CheckRestoreFile(bin));
        File.WriteAllBytes(bin, new byte[4096]);
        Assert.Contains("does not match its record", FirmwareBackup.CheckRestoreFile(bin));
        File.WriteAllBytes(bin, new byte[5000]);
        Assert.Contains("not a whole-flash backup", FirmwareBackup.CheckRestoreFile(bin));
    }

    [Fact]
    public async Task AFailedReadFallsBackToSlowerBaudsAndACancelledOneIsNotRetried()
    {
        var tried = new List<int>();
        Assert.Equal(115200, await FirmwareBackup.WithFallbackAsync(FirmwareBackup.BackupBauds,
            b => { tried.Add(b); return Task.FromResult(b == 115200); }, _ => { }));
        Assert.Equal(new[] { 921600, 460800, 115200 }, tried);

        using var cancel = new CancellationTokenSource();
        tried.Clear();
        Assert.Equal(0, await FirmwareBackup.WithFallbackAsync(FirmwareBackup.BackupBauds,
            b => { tried.Add(b); cancel.Cancel(); return Task.FromResult(false); }, _ => { }, cancel.Token));
        Assert.Equal(new[] { 921600 }, tried);
    }
}
