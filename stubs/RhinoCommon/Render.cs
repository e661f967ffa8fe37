// Stand-in for the host, Rhino (a CAD program): not Rhino, only the types and members that the
// plug-in, the example and the tests call, as plain data given by whoever builds the document.
using System;
using Rhino.DocObjects;

namespace Rhino.Render
{
    public class RenderMaterial
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string TypeName { get; set; }
        /// <summary>The plain material that this render material simulates.</summary>
        public Material Simulation { get; set; }

        /// <summary>Fills simulation with the plain material, which points back at this one.</summary>
        public void SimulateMaterial(ref Material simulation, RenderTexture.TextureGeneration textureGeneration)
        {
            simulation = Simulation;
            if (simulation != null)
            {
                simulation.RenderMaterial = this;
            }
        }
    }

    public abstract class RenderTexture
    {
        public enum TextureGeneration { Allow }
    }
}

namespace Rhino.Display
{
    public struct Color4f
    {
        public Color4f(float r, float g, float b, float a)
        {
            R = r; G = g; B = b; A = a;
        }

        public float R, G, B, A;
    }

    public class RhinoView
    {
        public ViewportInfo ActiveViewport { get; set; }
    }
}
