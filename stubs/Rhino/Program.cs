// Part of the Rhino stand-in: a console program that plays Rhino. It opens a JSON document, loads a plug-in the way
// Rhino does (its PlugIn subclass with OnLoad, every Command subclass), then runs typed lines on one UI thread:
//   <command name>              runs that command on the active document
//   Page {json}                 the open panel's page posts this web message
//   Camera ex ey ez dx dy dz    moves the active viewport's camera (eye and direction)
//   NamedViews                  lists the document's named views
//   Exit                        shuts the plug-ins down and quits (so does the end of input)
// Usage: RhinoCommon <document.json | -> <plugin.dll> [more plug-ins]
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino;

public static class Program
{
    sealed class UiContext : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
        public override void Post(SendOrPostCallback d, object? state)
        {
            if (!_queue.IsAddingCompleted) _queue.Add((d, state));
        }
        /// <summary>
        /// Send runs the callback at once on the calling thread, not on the UI loop, unlike the
        /// WinForms synchronization context, which blocks until the UI thread has run it.
        /// </summary>
        public override void Send(SendOrPostCallback d, object? state) => d(state);
        public void Complete() => _queue.CompleteAdding();

        public void Run()
        {
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception ex) { Console.WriteLine("[rhino] unhandled: " + ex); }
            }
        }
    }

    static readonly List<PlugIn> PlugIns = new();
    static readonly List<Command> Commands = new();

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: RhinoCommon <document.json | -> <plugin.dll> [more plug-ins]");
            return 2;
        }
        var ui = new UiContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        ui.Post(_ => Start(args), null);
        new Thread(() =>
        {
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                var typed = line;
                ui.Post(_ => Handle(typed, ui), null);
            }
            ui.Post(_ => Handle("Exit", ui), null);
        }) { IsBackground = true }.Start();
        ui.Run();
        return 0;
    }

    static void Start(string[] args)
    {
        if (args[0] != "-")
        {
            RhinoDoc.ActiveDoc = DocumentFile.Open(args[0]);
            Console.WriteLine($"[rhino] opened {RhinoDoc.ActiveDoc.Path}");
        }
        foreach (var path in args.Skip(1))
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(PlugIn).IsAssignableFrom(t)))
            {
                var plugIn = (PlugIn)Activator.CreateInstance(type)!;
                var error = string.Empty;
                var code = plugIn.Load(ref error);
                Console.WriteLine($"[rhino] plug-in {type.Name}: {code} {error}".TrimEnd());
                // A failed load is only printed and the plug-in left out of PlugIns. Rhino shows
                // the error message in a dialog when OnLoad returns ErrorShowDialog.
                if (code == LoadReturnCode.Success) PlugIns.Add(plugIn);
            }
            var commands = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(Command).IsAssignableFrom(t))
                .Select(t => (Command)Activator.CreateInstance(t)!).ToList();
            Commands.AddRange(commands);
            Console.WriteLine("[rhino] commands: " + string.Join(", ", commands.Select(c => c.EnglishName)));
        }
        Console.WriteLine("[rhino] ready");
    }

    static void Handle(string line, UiContext ui)
    {
        line = line.Trim();
        if (line.Length == 0) return;
        var space = line.IndexOf(' ');
        var word = space < 0 ? line : line[..space];
        var rest = space < 0 ? string.Empty : line[(space + 1)..].Trim();

        if (word.Equals("Exit", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var plugIn in PlugIns) plugIn.Shutdown();
            Console.WriteLine("[rhino] bye");
            Console.Out.Flush();
            ui.Complete();
            Environment.Exit(0);
        }
        else if (word.Equals("Page", StringComparison.OrdinalIgnoreCase))
        {
            if (CoreWebView2.Live.Count == 0) Console.WriteLine("[rhino] no page is open");
            foreach (var page in CoreWebView2.Live.ToList()) page.Deliver(rest);
        }
        else if (word.Equals("Camera", StringComparison.OrdinalIgnoreCase))
        {
            var vp = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
            var n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (vp == null || n.Length != 6) { Console.WriteLine("[rhino] usage: Camera ex ey ez dx dy dz (with an active view)"); return; }
            vp.SetCameraLocation(new Point3d(n[0], n[1], n[2]), false);
            vp.SetCameraDirection(new Vector3d(n[3], n[4], n[5]), false);
            Console.WriteLine($"[rhino] camera at {vp.CameraLocation}");
        }
        else if (word.Equals("NamedViews", StringComparison.OrdinalIgnoreCase))
        {
            var views = RhinoDoc.ActiveDoc?.NamedViews.ToList() ?? new();
            Console.WriteLine($"[rhino] {views.Count} named view(s)");
            foreach (var v in views)
                Console.WriteLine(FormattableString.Invariant(
                    $"[rhino] named view \"{v.Name}\": eye {v.CameraLocation} dir {v.CameraDirection.X:0.######},{v.CameraDirection.Y:0.######},{v.CameraDirection.Z:0.######} lens {v.LensLength:0.###}"));
        }
        else if (Commands.Find(c => c.EnglishName.Equals(word, StringComparison.OrdinalIgnoreCase)) is { } command)
        {
            var result = command.Run(RhinoDoc.ActiveDoc!);
            Console.WriteLine($"[rhino] {command.EnglishName}: {result}");
        }
        else
        {
            Console.WriteLine($"[rhino] unknown command: {word}");
        }
    }
}
