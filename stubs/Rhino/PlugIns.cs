// Stand-in for RhinoCommon's plug-in surface (Rhino.PlugIns, Rhino.Commands, Rhino.UI): what a plug-in derives from
// and calls to register and open its panel. Program.cs loads plug-ins through it the way Rhino does.
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.UI
{
    /// <summary>Dockable panels: registered by type, created the first time they are opened.</summary>
    public static class Panels
    {
        static readonly Dictionary<Guid, Type> Registered = new();
        static readonly Dictionary<Guid, object> Open = new();

        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Icon? icon) =>
            Registered[panelType.GUID] = panelType;

        public static void OpenPanel(Guid panelId)
        {
            if (Open.ContainsKey(panelId) || !Registered.TryGetValue(panelId, out var type)) return;
            Open[panelId] = Activator.CreateInstance(type)!;
            RhinoApp.WriteLine($"[rhino] panel {type.Name} opened");
        }
    }
}
