using Rhino;
using Rhino.Commands;

namespace KeyShot
{
    /// <summary>The command the user types to send the document to the renderer.</summary>
    public class KeyShotRenderCommand : Command
    {
        public override string EnglishName => "KeyShot";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            KeyShotExport.outputDocument(doc);
            return Result.Success;
        }
    }
}
