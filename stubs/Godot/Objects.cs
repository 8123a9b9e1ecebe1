// Stand-in for the Godot engine: objects, signals, the scene tree and its main loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Godot
{
    /// <summary>
    /// Imitates Godot's object model on one thread. EmitSignal turns a snake_case signal name into
    /// the engine class's C# event and then completes any SignalAwaiter waiting on it. Nodes form a
    /// tree, and entering it runs _Ready once. SceneTree.Iterate drives one frame of posted work,
    /// due timers, tweens, process_frame and deferred frees, returns false once Quit has set an
    /// exit code, and Finish runs _ExitTree down from the root.
    /// </summary>
    public class GodotObject
    {
        internal readonly List<(string Signal, SignalAwaiter Awaiter)> Waiting = new();
        internal bool Queued;

        public bool IsQueuedForDeletion() => Queued;
        public virtual void _Notification(int what) { }

        public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal, this);

        // A signal raises the engine class's C# event of the same name, then resumes its awaiters.
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            var name = string.Concat(signal.ToString().Split('_').Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
            for (var type = GetType(); type != null; type = type.BaseType)
                if (type.Assembly == typeof(GodotObject).Assembly
                    && type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)?.GetValue(this) is Delegate handler)
                {
                    // A handler's exception propagates to the emitter here; Godot catches it at
                    // the engine boundary, prints it and carries on.
                    try { handler.DynamicInvoke(args.Select(a => a.Obj).ToArray()); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); }
                    break;
                }
            var due = Waiting.Where(w => w.Signal == signal.ToString()).ToList();
            Waiting.RemoveAll(due.Contains);
            foreach (var (_, awaiter) in due) awaiter.Complete(args);
            return Error.Ok;
        }
    }

    public interface IAwaiter<out TResult> : INotifyCompletion
    {
        bool IsCompleted { get; }
        TResult GetResult();
    }

    public class SignalAwaiter : IAwaiter<Variant[]>
    {
        private Variant[] _result;
        private Action _continuation;

        public SignalAwaiter(GodotObject source, StringName signal, GodotObject target) => source.Waiting.Add((signal.ToString(), this));

        public bool IsCompleted => _result != null;
        public Variant[] GetResult() => _result;
        public IAwaiter<Variant[]> GetAwaiter() => this;
        public void OnCompleted(Action continuation)
        {
            if (_result != null) continuation();
            else _continuation += continuation;
        }

        internal void Complete(Variant[] result) { _result = result; _continuation?.Invoke(); }
    }

    public struct Variant
    {
        internal object Obj;
        public static implicit operator Variant(double from) => new() { Obj = from };
        public static implicit operator Variant(int from) => new() { Obj = from };
        public static implicit operator Variant(long from) => new() { Obj = from };
        public static implicit operator Variant(string from) => new() { Obj = from };
        public static implicit operator Variant(Vector2 from) => new() { Obj = from };
        public static implicit operator Variant(GodotObject from) => new() { Obj = from };
    }

    public sealed class StringName
    {
        private readonly string _name;
        public StringName(string name) => _name = name;
        public static implicit operator StringName(string from) => new(from);
        public override string ToString() => _name;
    }

    public sealed class NodePath
    {
        private readonly string _path;
        public NodePath(string path) => _path = path;
        public static implicit operator NodePath(string from) => new(from);
        public override string ToString() => _path;
    }

    public readonly struct Callable
    {
        private readonly Delegate _delegate;
        private Callable(Delegate target) => _delegate = target;
        public static Callable From<TResult>(Func<TResult> func) => new(func);
        internal void Invoke() => _delegate?.DynamicInvoke();
    }

    public class Node : GodotObject
    {
        public enum InternalMode : long { Disabled = 0 }
        public const long NotificationApplicationFocusIn = 2016;

        private readonly List<Node> _children = new();
        private bool _ready;
        internal Node Parent;
        internal SceneTree Tree;

        public virtual void _Ready() { }
        public virtual void _ExitTree() { }
        public virtual void _UnhandledInput(InputEvent @event) { }

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            // No check that the node already has a parent, which Godot reports as an error and
            // refuses.
            _children.Add(node);
            node.Parent = this;
            if (Tree != null) node.Enter(Tree);
        }

        public void RemoveChild(Node node)
        {
            if (!_children.Remove(node)) return;
            node.Parent = null;
            if (node.Tree != null) node.Exit();
        }

        public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => [.. _children];
        public bool IsInsideTree() => Tree != null;
        public SceneTree GetTree() => Tree;
        public Viewport GetViewport() => Parent is Viewport viewport ? viewport : Parent?.GetViewport();
        public Window GetWindow() => Parent is Window window ? window : Parent?.GetWindow();

        public void QueueFree()
        {
            // A node outside a tree is only flagged here and never removed, while Godot still
            // frees it at the end of the frame.
            Queued = true;
            Tree?.Doomed.Add(this);
        }

        public Tween CreateTween()
        {
            var tween = new Tween();
            Tree?.Tweens.Add(tween);
            return tween;
        }

        internal void Enter(SceneTree tree)
        {
            Tree = tree;
            foreach (var child in _children.ToArray()) child.Enter(tree);
            if (!_ready) { _ready = true; _Ready(); }
        }

        internal void Exit()
        {
            foreach (var child in _children.ToArray()) child.Exit();
            _ExitTree();
            Tree = null;
        }
    }

    public class SceneTreeTimer : GodotObject
    {
        public class SignalName { public static readonly StringName Timeout = "timeout"; }
        internal SceneTreeTimer() { }
        internal double Due;
    }

    public class Tweener : GodotObject { internal Tweener() { } }
    public class IntervalTweener : Tweener { }
    public class PropertyTweener : Tweener { }
    public class CallbackTweener : Tweener { }

    public class Tween : GodotObject
    {
        private readonly List<(double Time, Action<double> Run)> _steps = new();
        private int _step;
        private double _at;
        private bool _killed;

        public IntervalTweener TweenInterval(double time)
        {
            _steps.Add((time, null));
            return new IntervalTweener();
        }

        // "name" or "name:channel" of a float, double or Color property.
        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
        {
            var path = property.ToString().Split(':');
            var info = @object.GetType().GetProperty(string.Concat(path[0].Split('_').Select(p => char.ToUpperInvariant(p[0]) + p[1..])));
            object from = null;
            var to = Convert.ToDouble(finalVal.Obj);
            _steps.Add((duration, t =>
            {
                from ??= info.GetValue(@object);
                double Mix(double start) => start + (to - start) * t;
                // A Color property named without a channel has only its alpha moved toward a
                // number here; Godot expects a Color final value and tweens every channel.
                if (from is Color c)
                {
                    switch (path.ElementAtOrDefault(1))
                    {
                        case "r": c.R = (float)Mix(c.R); break;
                        case "g": c.G = (float)Mix(c.G); break;
                        case "b": c.B = (float)Mix(c.B); break;
                        default: c.A = (float)Mix(c.A); break;
                    }
                    info.SetValue(@object, c);
                }
                else info.SetValue(@object, Convert.ChangeType(Mix(Convert.ToDouble(from)), from.GetType()));
            }));
            return new PropertyTweener();
        }

        public CallbackTweener TweenCallback(Callable callback)
        {
            _steps.Add((0, _ => callback.Invoke()));
            return new CallbackTweener();
        }

        public void Kill() => _killed = true;

        internal bool Step(double delta)
        {
            _at += delta;
            while (!_killed && _step < _steps.Count)
            {
                var (time, run) = _steps[_step];
                var t = time <= 0 ? 1 : Math.Min(1, _at / time);
                run?.Invoke(t);
                if (t < 1) return true;
                _at -= time;
                _step++;
            }
            return false;
        }
    }

    // The one main thread: work posted from awaits and Progress<T> runs when the loop pumps it.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Work, object State)> _queue = new();
        internal readonly AutoResetEvent Wake = new(false);

        public override void Post(SendOrPostCallback d, object state) { _queue.Enqueue((d, state)); Wake.Set(); }
        public override SynchronizationContext CreateCopy() => this;

        internal void Drain()
        {
            for (var count = _queue.Count; count-- > 0 && _queue.TryDequeue(out var item);)
                try { item.Work(item.State); }
                catch (Exception e) { GD.PushError(e.ToString()); }
        }
    }

    public class SceneTree : GodotObject
    {
        public class SignalName { public static readonly StringName ProcessFrame = "process_frame"; }

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _last;
        internal readonly MainThreadContext Context = new();
        internal readonly List<SceneTreeTimer> Timers = new();
        internal readonly List<Tween> Tweens = new();
        internal readonly List<Node> Doomed = new();
        internal int? ExitCode;

        public SceneTree() => Root.Enter(this);

        public Window Root { get; } = new() { Size = new Vector2I(1152, 648) };
        public Node CurrentScene { get; set; }

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var timer = new SceneTreeTimer { Due = _clock.Elapsed.TotalSeconds + timeSec };
            Timers.Add(timer);
            return timer;
        }

        public void Quit(int exitCode = 0) => ExitCode = exitCode;

        // One frame: posted work, timers, tweens, process_frame, deferred frees, frame_post_draw.
        internal bool Iterate()
        {
            double now = _clock.Elapsed.TotalSeconds, delta = now - _last;
            _last = now;
            Context.Drain();
            foreach (var timer in Timers.Where(t => t.Due <= now).ToList())
            {
                Timers.Remove(timer);
                timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
            }
            foreach (var tween in Tweens.ToList())
                if (!tween.Step(delta)) Tweens.Remove(tween);
            EmitSignal(SignalName.ProcessFrame);
            foreach (var node in Doomed.ToList()) node.Parent?.RemoveChild(node);
            Doomed.Clear();
            RenderingServer.Singleton.EmitSignal(RenderingServer.SignalName.FramePostDraw);
            return ExitCode == null;
        }

        internal void Finish() => Root.Exit();
    }
}

namespace Godot.Collections
{
    public sealed class Array<T> : List<T> { }
    public sealed class Dictionary : Dictionary<Variant, Variant> { }
}
