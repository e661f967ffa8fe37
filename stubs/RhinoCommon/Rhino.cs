// Stand-in for the host, Rhino (a CAD program): not Rhino, only the types and members that the
// plug-in, the example and the tests call, as plain data given by whoever builds the document.
using System.Collections.Generic;
using Rhino.Commands;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }
        public string Name { get; set; }
        public ViewTable Views { get; } = new ViewTable();
        public NamedViewTable NamedViews { get; } = new NamedViewTable();
        public LayerTable Layers { get; } = new LayerTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public BitmapTable Bitmaps { get; } = new BitmapTable();
    }

    public static class RhinoApp
    {
        /// <summary>
        /// Runs the command of that English name on the active document, as a user typing the
        /// name would. False when no command has that name or the command does not succeed.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            Command command = Command.commands.FindLast(c => c.EnglishName == script.Trim());
            return command != null && command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive) == Result.Success;
        }
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        // Every command the host has created; the newest of a name is the one that runs.
        internal static readonly List<Command> commands = new List<Command>();

        protected Command()
        {
            commands.Add(this);
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            return RunCommand(doc, mode);
        }
    }
}

namespace Rhino.FileIO { internal class Unused { } }
namespace Rhino.Input { internal class Unused { } }
namespace Rhino.Input.Custom { internal class Unused { } }
namespace Rhino.UI { internal class Unused { } }
