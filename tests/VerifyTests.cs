/*
 * Checks that --verify returns 2 when the port is missing, not a number, just outside 1024 to
 * 65535, or followed by extra arguments.
 */
using Xunit;

public class VerifyTests
{
    [Fact]
    public void VerifyRejectsBadArguments()
    {
        Assert.Equal(2, Launcher.Main(new[] { "--verify" }));
        Assert.Equal(2, Launcher.Main(new[] { "--verify", "port" }));
        Assert.Equal(2, Launcher.Main(new[] { "--verify", "1023" }));
        Assert.Equal(2, Launcher.Main(new[] { "--verify", "65536" }));
        Assert.Equal(2, Launcher.Main(new[] { "--verify", "4390", "extra" }));
    }
}
