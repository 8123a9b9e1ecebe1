using Xunit;

namespace ObmeLio.Tests;

/// <summary>The launcher run as the host runs it: Main as the current scene on the Godot stand-in.</summary>
public class LauncherTests
{
    /// <summary>Runs the launcher to its end with the program's own arguments; its exit code and what it printed.</summary>
    internal static (int? Exit, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            using var session = HostSession.Start(["--headless", "--", .. args]);
            session.RunUntil(() => false, TimeSpan.FromSeconds(60));
            return (session.ExitCode, output.ToString());
        }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void SmokeTestStartsWithTheBuiltInCatalogue()
    {
        var (exit, output) = Run("--smoke-test");
        Assert.Contains("OBMELIO_SMOKE_OK", output);
        Assert.Equal(0, exit);
    }
}
