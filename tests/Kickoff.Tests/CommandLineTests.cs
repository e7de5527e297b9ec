/*
 * Tests how CommandLine turns a command string into a program path. The cases cover quoted and
 * unquoted paths containing spaces, an added ".exe", %VAR% expansion and a blank string giving
 * null. They also cover a program name that cannot be found, which is kept as written, and lookup
 * of a bare name on PATH.
 */
using Kickoff.Core;
using Xunit;

namespace Kickoff.Tests;

public class CommandLineTests
{
    [Fact]
    public void Target_and_split_read_the_program_as_windows_does()
    {
        // The space means an unquoted path cannot be cut at the first blank, and Target must still
        // find app.exe.
        var dir = Path.Combine(Fresh.Folder(), "Kick off App");   // a folder with a space
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "app.exe");
        File.WriteAllText(exe, "");
        var missing = Path.Combine(dir, "gone.exe");

        // A quoted path is returned as written even when that file does not exist.
        Assert.Equal(missing, CommandLine.Target($"\"{missing}\" --tray"));
        Assert.Equal(exe, CommandLine.Target($"{exe} -x"));
        Assert.Equal(exe, CommandLine.Target(Path.Combine(dir, "app") + " -x"));   // ".exe" where none is given
        Environment.SetEnvironmentVariable("KICKOFF_TEST_DIR", dir);
        Assert.Equal(exe, CommandLine.Target("%KICKOFF_TEST_DIR%" + Path.DirectorySeparatorChar + "app.exe"));
        Assert.Null(CommandLine.Target("  "));

        Assert.Equal((exe, "-x \"a b\""), CommandLine.Split($"\"{exe}\" -x \"a b\""));
        Assert.Equal((exe, "-x"), CommandLine.Split($"{exe} -x"));
        // When no program can be found, the first token is kept as written and the rest becomes
        // the arguments.
        Assert.Equal(("nosuchprogram", "/a /b"), CommandLine.Split("nosuchprogram /a /b"));
        Assert.Equal((null, ""), CommandLine.Split(""));
    }

    [Fact]
    public void A_bare_name_is_looked_for_on_the_path()
    {
        var dir = Fresh.Folder();
        var exe = Path.Combine(dir, "tool.exe");
        File.WriteAllText(exe, "");
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            Assert.Equal((exe, "--quiet"), CommandLine.Split("tool --quiet"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
