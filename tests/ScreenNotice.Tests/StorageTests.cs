/*
 * Device storage and website links: PersistentStorage's selection, completion and timetable
 * migration, and WebLink's refusal of links that may not be opened.
 */
using System;
using System.IO;
using System.Threading;
using ScreenNotice;
using Xunit;

public class StorageTests
{
    [Fact]
    public void StartOnDriveKeepsDataIdentityAndInstalledCopy()
    {
        string drive = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(drive);
        string exe = Path.Combine(drive, "source.exe");
        File.WriteAllText(exe, "program");
        // The PC ran the client before with the default data folder: its identity comes along.
        AppConfig.DataDir = Path.Combine(drive, "default");
        string id = AppConfig.Load().DeviceId;
        PersistentStorage.Drive = drive;
        PersistentStorage.Select();
        string folder = Path.Combine(drive, ".ScreenNotice");
        Assert.True(PersistentStorage.Active);
        Assert.Equal(folder, AppConfig.DataDir);
        Assert.Equal(id, AppConfig.Load().DeviceId);
        PersistentStorage.Complete(exe);
        Assert.True(File.Exists(Path.Combine(folder, "identity.ready")));
        // The copy stands where the updater's helper installs 屏幕通知.exe from .ScreenNotice.
        Assert.Equal(Path.Combine(drive, "屏幕通知.exe"), PersistentStorage.InstalledExe);
        Assert.Equal("program", File.ReadAllText(PersistentStorage.InstalledExe));
        Assert.Equal(id, AppConfig.Load().DeviceId);
        // Once the identity is marked ready, a lost state.json is an error, not a new device.
        File.Delete(Path.Combine(folder, "state.json"));
        Assert.Throws<InvalidDataException>(() => AppConfig.Load());
    }

    [Fact]
    public void TimetablesMoveToThePublicOriginOnce()
    {
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string id = Guid.NewGuid().ToString("N");
        PersistentStorage.MigrateClassroom(data, id, "https://old.test", "https://new.test");
        Assert.False(Directory.Exists(Path.Combine(data, "Timetables")));
        var old = Directory.CreateDirectory(Path.Combine(data, "Timetables", "x"));
        // The folder name is the one App.SetupCourses builds for the old server.
        string name = TimetableName("https://old.test", id);
        Directory.Move(old.FullName, Path.Combine(data, "Timetables", name));
        PersistentStorage.MigrateClassroom(data, id, "https://old.test", "https://new.test");
        Assert.True(Directory.Exists(Path.Combine(data, "Timetables", TimetableName("https://new.test", id))));
        Assert.False(Directory.Exists(Path.Combine(data, "Timetables", name)));
    }

    static string TimetableName(string server, string id)
    {
        using (var hash = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(server + "|" + id))).Replace("-", "").Substring(0, 20);
    }

    [Theory]
    [InlineData("http://example.com/")]
    [InlineData("https://127.0.0.1/page")]
    [InlineData("https://user@example.com/")]
    [InlineData("不是网址")]
    public void WebLinkRefusesUnsafeLinks(string text)
    {
        Assert.ThrowsAny<Exception>(() => WebLink.Validate(text, CancellationToken.None).GetAwaiter().GetResult());
    }
}
