/*
 * Tests how the program path is taken from a startup command, how desktop items are sorted into
 * category folders and moved back, and which folders and registry keys the uninstaller refuses to
 * touch. The file-system tests work in fresh temp directories and delete them in finally blocks,
 * so a failed assertion still cleans up.
 */
using PcOptimizer.Services;
using Xunit;

namespace PcOptimizer.Tests;

public class ProgramsTests
{
    [Theory]
    [InlineData("\"C:\\Windows\\notepad.exe\" -x", @"C:\Windows\notepad.exe")]
    [InlineData(@"C:\Program Files\Tool\Tool.EXE /min --tray", @"C:\Program Files\Tool\Tool.EXE")]
    [InlineData("\"\" -x", null)]
    [InlineData("", null)]
    public void ExtractExe_takes_the_program_of_a_command(string command, string? exe) =>
        Assert.Equal(exe, StartupService.ExtractExe(command));

    [Fact]
    public void ExtractExe_probes_an_unquoted_path_with_spaces_on_disk()
    {
        var dir = Directory.CreateTempSubdirectory("nyra startup ");
        try
        {
            // The name has no extension and contains a space, so only a check against the existing
            // file can tell where the path ends before --min.
            var file = Path.Combine(dir.FullName, "run me");
            File.WriteAllText(file, "");
            Assert.Equal(file, StartupService.ExtractExe(file + " --min"));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void Desktop_is_sorted_tidied_and_undone()
    {
        var dir = Directory.CreateTempSubdirectory("nyra-desk").FullName;
        // The undo file sits beside the directory, not inside it, so it is not tidied and the root
        // can end up with no files at all.
        var undo = dir + "-undo.json";
        try
        {
            File.WriteAllText(Path.Combine(dir, "Counter-Strike 2.url"), "[InternetShortcut]\r\nURL=steam://rungameid/730\r\n");
            File.WriteAllText(Path.Combine(dir, "YouTube.url"), "[InternetShortcut]\r\nURL=https://www.youtube.com/\r\n");
            File.WriteAllBytes(Path.Combine(dir, "setup.exe"), [0x4D, 0x5A]);
            File.WriteAllBytes(Path.Combine(dir, "tool.exe"), [0x4D, 0x5A]);
            File.WriteAllText(Path.Combine(dir, "notizen.txt"), "x");
            // The folder stays out of the scan, so five files give five items.
            Directory.CreateDirectory(Path.Combine(dir, "Mein Ordner"));

            var items = DesktopTidy.ScanDirs([(dir, false)]);
            Assert.Equal("Counter-Strike 2=Games, notizen=Files, setup=Installers, tool=Programs, YouTube=Websites",
                string.Join(", ", items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Select(i => $"{i.Name}={i.Category}")));

            // A file that vanished meanwhile counts as failed, the rest moves into category folders.
            var gone = new DeskItem(Path.Combine(dir, "weg.txt"), "weg", DeskCat.Files, false);
            // The five files move, and the vanished one is the single failure.
            Assert.Equal(new TidyResult(5, 0, 1), DesktopTidy.Tidy(items.Append(gone), dir, undo));
            Assert.True(File.Exists(Path.Combine(dir, DesktopTidy.FolderName(DeskCat.Games), "Counter-Strike 2.url")));
            Assert.Empty(Directory.GetFiles(dir));

            Assert.Equal(5, DesktopTidy.Undo(undo));
            Assert.Equal(5, Directory.GetFiles(dir).Length);
            // Undo removes the emptied category folders, leaving only the folder that was there
            // before.
            Assert.Equal(new[] { "Mein Ordner" }, Directory.GetDirectories(dir).Select(d => Path.GetFileName(d)));
            // Undo deletes its record once it is done.
            Assert.False(File.Exists(undo));
        }
        finally
        {
            Directory.Delete(dir, true);
            File.Delete(undo);
        }
    }

    /// <summary>
    /// The app data root and its Microsoft folder, drive roots, HKCU\Software and system keys are
    /// protected; a single tool's folder or key is not.
    /// </summary>
    [Theory]
    [InlineData("<lad>", true)]
    [InlineData("<lad>/Microsoft/Edge", true)]
    [InlineData("<lad>/SomeTool", false)]
    [InlineData(@"C:\", true)]
    [InlineData(@"HKLM\SOFTWARE\WOW6432Node\Vendor\Tool", false)]
    [InlineData(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SomeTool", false)]
    [InlineData(@"HKCU\Software", true)]
    [InlineData(@"HKCU\Software\Microsoft\Edge", true)]
    [InlineData(@"HKLM\SYSTEM\CurrentControlSet", true)]
    public void IsProtectedPath_refuses_shared_folders_and_system_keys(string path, bool protectedPath)
    {
        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // "<lad>" is five characters long; it is swapped for the local app data path, and forward
        // slashes become the platform separator.
        var p = path.StartsWith("<lad>") ? lad + path[5..].Replace('/', Path.DirectorySeparatorChar) : path;
        Assert.Equal(protectedPath, UninstallService.IsProtectedPath(p));
    }
}
