/*
 * Awaits a task-producing delegate and pushes any thrown exception to Godot's error log.
 */
using System;
using Godot;
using ObmeLio.UI;

public partial class Main : Control
{
    static async System.Threading.Tasks.Task SafeAsync(Func<System.Threading.Tasks.Task> work)
    {
        try { await work(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }
}
