// The short example that does the engine's part: builds the scene tree with Main as the current scene, runs the main loop, quits with its code.
using System.Diagnostics;
using System.Reflection;
using Godot;

public sealed class HostSession : IDisposable
{
    private readonly SceneTree _tree = new();
    private readonly SynchronizationContext? _previous = SynchronizationContext.Current;

    private HostSession() { }

    public Node Scene => _tree.CurrentScene;
    public int? ExitCode { get; private set; }

    // Engine arguments come before "--" (--headless), the program's own after it.
    public static HostSession Start(string[] args)
    {
        var split = Array.IndexOf(args, "--");
        var engine = split < 0 ? args : args[..split];
        OS.UserArgs = split < 0 ? [] : args[(split + 1)..];
        DisplayServer.Headless = engine.Contains("--headless");
        // A Debug build of the host plays the editor, a Release build an exported program.
        OS.Editor = typeof(HostSession).Assembly.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled == true;
        var apphost = Path.Combine(AppContext.BaseDirectory, "GodotHost" + (OperatingSystem.IsWindows() ? ".exe" : ""));
        OS.ExecutablePath = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "GodotHost" ? Environment.ProcessPath! : apphost;

        var session = new HostSession();
        SynchronizationContext.SetSynchronizationContext(session._tree.Context);
        var scene = new Main();
        session._tree.CurrentScene = scene;
        session._tree.Root.AddChild(scene);
        return session;
    }

    // Pumps frames on the calling thread until done, the program quits, or the timeout (negative: none) passes.
    public bool RunUntil(Func<bool> done, TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        SynchronizationContext.SetSynchronizationContext(_tree.Context);
        while (ExitCode == null)
        {
            if (done()) return true;
            if (timeout >= TimeSpan.Zero && clock.Elapsed > timeout) return false;
            if (_tree.Iterate()) _tree.Context.Wake.WaitOne(15);
            else Close(_tree.ExitCode);
        }
        return done();
    }

    // Closing the window: every node leaves the tree, so Main._ExitTree runs.
    private void Close(int? code)
    {
        ExitCode = code;
        _tree.Finish();
        SynchronizationContext.SetSynchronizationContext(_previous);
    }

    public void Dispose()
    {
        if (ExitCode == null) Close(0);
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        using var session = HostSession.Start(args);
        session.RunUntil(() => false, Timeout.InfiniteTimeSpan);
        return session.ExitCode ?? 0;
    }
}
