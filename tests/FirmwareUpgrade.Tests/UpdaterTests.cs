/*
 * Tests the updater's view model against a local HTTP server that serves an in-memory zip, and
 * tests the packaged updater program as a separate process. Update initializes the view model with
 * the id of a process that has already exited and returns once IsUpdateComplete is set. The last
 * test runs the real binary under a virtual X display, presses its start button with xdotool, and
 * checks that the installed tool was started.
 */
using System.Diagnostics;
using System.IO.Compression;
using FirmwareUpgrade.Updater.Enum;
using Xunit;
using static FirmwareUpgrade.Tests.TestSupport;
using UpdaterViewModel = FirmwareUpgrade.Updater.ViewModels.MainWindowViewModel;

namespace FirmwareUpgrade.Tests;

/// <summary>
/// The updater: its own view model, and the program packed into the tool's Assets/Updater.zip.
/// </summary>
public class UpdaterTests
{
    /// <summary>
    /// leaveOpen keeps the stream usable after the archive is disposed, which is when the central
    /// directory is written, so ToArray returns a complete zip.
    /// </summary>
    private static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        return stream.ToArray();
    }

    private static int ExitedPid()
    {
        // Runs the true command to its end, so the returned id belongs to a process that has
        // exited.
        using var process = Process.Start("true")!;
        process.WaitForExit();
        return process.Id;
    }

    private static async Task<UpdaterViewModel> Update(byte[] package, string installDir, int status = 200)
    {
        using var server = new TestHttpServer((_, response) =>
        {
            // Every request, whatever its path, gets the given status and bytes.
            response.StatusCode = status;
            return package;
        });
        var viewModel = new UpdaterViewModel();
        viewModel.Initialize(ExitedPid(), server.Url + "FirmwareUpgrade.zip", installDir, "1.2.0");
        await WaitUntil(() => viewModel.IsUpdateComplete);
        return viewModel;
    }

    [Fact]
    public async Task Update_InstallsThePackageButNotTheUpdaterItself()
    {
        var installDir = Directory.CreateTempSubdirectory("install-").FullName;

        // The updater's own entry is expected to be skipped, while the rest, subfolders included,
        // is installed.
        var viewModel = await Update(Zip(("FirmwareUpgrade", "tool"), ("lib/data.bin", "data"), ("FirmwareUpgrade.Updater", "updater")), installDir);

        Assert.Equal("Software upgrade succeeded", viewModel.ShowMessage);
        Assert.Equal(MessageImageEnum.Success, viewModel.ImageMessageType);
        Assert.False(viewModel.IsUpdateing);
        Assert.Equal("data", File.ReadAllText(Path.Combine(installDir, "lib", "data.bin")));
        Assert.True(File.Exists(Path.Combine(installDir, "FirmwareUpgrade")));
        Assert.False(File.Exists(Path.Combine(installDir, "FirmwareUpgrade.Updater")));
    }

    [Fact]
    public async Task Update_FailedDownload_EndsInTheFailureState()
    {
        var viewModel = await Update(Array.Empty<byte>(), Directory.CreateTempSubdirectory("install-").FullName, status: 404);

        Assert.StartsWith("Update failed: ", viewModel.ShowMessage);
        Assert.Equal(MessageImageEnum.Failure, viewModel.ImageMessageType);
    }

    [Fact]
    public async Task Update_EntryOutsideTheExtractionFolder_FailsTheInstall()
    {
        var installDir = Directory.CreateTempSubdirectory("install-").FullName;

        // An entry name starting with .. would resolve above the extraction folder, so the install
        // fails and no file reaches the install folder.
        var viewModel = await Update(Zip(("../escaped.txt", "escaped")), installDir);

        Assert.Contains("Archive entry is outside the extraction folder", viewModel.ShowMessage);
        Assert.Equal(MessageImageEnum.Failure, viewModel.ImageMessageType);
        Assert.Empty(Directory.GetFiles(installDir));
    }

    [Fact]
    public void LaunchMainApp_WithoutInstallFolder_Throws()
    {
        // The view model was never initialized, so its install folder is unset.
        var error = Assert.Throws<InvalidOperationException>(() => new UpdaterViewModel().LaunchMainAppCommand.Execute(null));
        Assert.Equal("Install directory argument is missing or empty.", error.Message);
    }

    [Fact]
    public async Task UpdaterFromTheToolsZip_InstallsThePackageAndItsStartButtonStartsTheTool()
    {
        // Walks up from the test binaries to the folder that holds the solution file.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "FirmwareUpgrade.slnx")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        }
        // The test output sits in bin/<configuration>/<framework>, so the parent folder's name is
        // the configuration, which locates the tool's build output.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var updaterZip = Path.Combine(root, "src/FirmwareUpgrade/bin", configuration, "net10.0/Assets/Updater.zip");
        var updaterDir = Directory.CreateTempSubdirectory("updater-").FullName;
        ZipFile.ExtractToDirectory(updaterZip, updaterDir);
        var updater = Path.Combine(updaterDir, "FirmwareUpgrade.Updater");
        // The extracted updater is marked executable before it is started.
        File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var installDir = Directory.CreateTempSubdirectory("install-").FullName;
        // The "tool" of the package records that it was started, in its working folder.
        var package = Zip(("FirmwareUpgrade", "#!/bin/sh\necho started > started.txt\n"), ("appsettings.json", "{}"));
        using var server = new TestHttpServer((_, _) => package);
        // Under Xvfb, the keyboard presses Start (Tab, Return) once the updater shows it.
        var pressStart = "\"$0\" \"$@\" & w=$(xdotool search --sync --name 'FirmwareUpgrade Updater'); " +
                         "while kill -0 $! 2>/dev/null; do xdotool windowfocus $w key Tab key Return; sleep 0.5; done";

        // The arguments after the script become $0 and $@: the updater, then its pid, URL, install
        // folder and version.
        using var process = Process.Start("xvfb-run", new[] { "-a", "-n", "140", "-s", "-ac -screen 0 1280x1024x24", "sh", "-c", pressStart, updater, ExitedPid().ToString(), server.Url + "FirmwareUpgrade.zip", installDir, "1.2.0" })!;
        try
        {
            // Allows up to 60 for the tool to be installed and started in the install folder;
            // after that the updater must exit by itself within 30 s.
            await WaitUntil(() => File.Exists(Path.Combine(installDir, "started.txt")), 60);
            Assert.Equal("{}", File.ReadAllText(Path.Combine(installDir, "appsettings.json")));
            Assert.True(process.WaitForExit(30000));
        }
        finally
        {
            // Kills xvfb-run with its whole process tree, including the display and the xdotool
            // loop.
            process.Kill(entireProcessTree: true);
        }
    }
}
