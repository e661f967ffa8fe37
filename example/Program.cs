// Does the host's part: builds a small document, creates the plug-in and its command as the host
// does when it loads a plug-in, and runs the command by name twice, renaming one object between the
// two sends. What it prints is the lines the renderer's stand-in bridge received.
using System;
using System.Drawing;
using KeyShot;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

var doc = new RhinoDoc { Name = "Example.3dm" };
var parts = new Layer { Name = "Parts", Color = Color.SteelBlue };
var details = new Layer { Name = "Details", ParentLayerId = parts.Id };
var hidden = new Layer { Name = "Hidden", IsVisible = false };
doc.Layers.Add(parts);
doc.Layers.Add(details);
doc.Layers.Add(hidden);

// A unit square in the XY plane: a quad, its normals and its texture coordinates.
Mesh Square(double z)
{
    var mesh = new Mesh();
    mesh.Vertices.AddRange(new[] { new Point3d(0, 0, z), new Point3d(1, 0, z), new Point3d(1, 1, z), new Point3d(0, 1, z) });
    mesh.Faces.Add(new MeshFace(0, 1, 2, 3));
    for (int i = 0; i < 4; i++) mesh.Normals.Add(new Vector3f(0, 0, 1));
    mesh.TextureCoordinates.AddRange(new[] { new Point2f(0, 0), new Point2f(1, 0), new Point2f(1, 1), new Point2f(0, 1) });
    return mesh;
}

// A degree-1 trim curve in the face's parameter space through the given u, v corners.
NurbsCurve Trim(params double[] uv)
{
    var curve = new NurbsCurve(2);
    for (int i = 0; i < uv.Length / 2; i++)
    {
        curve.Knots.Add(i);
        curve.Points.Add(new ControlPoint(uv[2 * i], uv[2 * i + 1], 0));
    }
    return curve;
}

// A flat plate with a square hole: one bilinear face with an outer and an inner trim loop.
Brep Plate()
{
    var surface = new NurbsSurface(2, 2, 2, 2);
    surface.KnotsU.AddRange(new[] { 0.0, 1.0 });
    surface.KnotsV.AddRange(new[] { 0.0, 1.0 });
    for (int u = 0; u < 2; u++)
        for (int v = 0; v < 2; v++)
            surface.Points.SetControlPoint(u, v, new ControlPoint(u, v, 0));
    var face = new BrepFace(surface);
    var outer = new BrepLoop { LoopType = BrepLoopType.Outer };
    outer.Trims.Add(new BrepTrim(Trim(0, 0, 1, 0, 1, 1, 0, 1, 0, 0)));
    var inner = new BrepLoop { LoopType = BrepLoopType.Inner };
    inner.Trims.Add(new BrepTrim(Trim(0.4, 0.4, 0.6, 0.4, 0.6, 0.6, 0.4, 0.6, 0.4, 0.4)));
    face.Loops.Add(outer);
    face.Loops.Add(inner);
    var brep = new Brep();
    brep.Faces.Add(face);
    return brep;
}

void Add(RhinoObject obj, Layer layer, string name)
{
    obj.Attributes.Name = name;
    obj.Attributes.LayerIndex = layer.Index;
    doc.Objects.Add(obj);
}

var tile = new MeshObject(Square(0));
tile.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
tile.Attributes.ObjectColor = Color.Red;
Add(tile, parts, "Tile");
Add(new BrepObject(Plate()) { RenderMeshes = new[] { Square(0) } }, parts, "Plate");
Add(new ExtrusionObject(new Extrusion(Plate())) { RenderMeshes = new[] { Square(1) } }, details, "Profile");
var glass = new Material { Id = Guid.NewGuid(), Name = "Glass", DiffuseColor = Color.LightBlue };
Add(new SubDObject { RenderMeshes = new[] { Square(2) }, Material = glass }, details, "Blob");
Add(new MeshObject(Square(3)), hidden, "Unseen");
var bolt = new InstanceDefinition("Bolt", new MeshObject(Square(0)));
var moved = Transform.Identity;
moved[0, 3] = 5;
Add(new InstanceObject(bolt, moved), parts, null);

doc.Views.Add(new RhinoView { ActiveViewport = new ViewportInfo { Name = "Perspective", CameraLocation = new Point3d(10, -10, 10), CameraDirection = new Vector3d(-1, 1, -1), CameraUp = new Vector3d(0, 0, 1), FrustumAspect = 1.5, Camera35mmLensLength = 50 } });
doc.NamedViews.Add(new ViewInfo { Name = "Top", Viewport = new ViewportInfo { Name = "Top", CameraLocation = new Point3d(0, 0, 10), CameraDirection = new Vector3d(0, 0, -1), CameraUp = new Vector3d(0, 1, 0), FrustumAspect = 1, Camera35mmLensLength = 50, IsParallelProjection = true } });

RhinoDoc.ActiveDoc = doc;
new KeyShotPlugin();
new KeyShotRenderCommand();

Console.WriteLine("# first send");
RhinoApp.RunScript("KeyShot", false);
tile.Attributes.Name = "Red tile";
Console.WriteLine("# second send, after renaming Tile to Red tile");
RhinoApp.RunScript("KeyShot", false);
