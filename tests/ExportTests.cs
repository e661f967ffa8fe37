/*
 * Tests for the export command: each test builds a document from layers, objects, views and
 * materials, runs the command, and compares the lines the native bridge writes. Send points the
 * bridge at a per-process log file, runs the command by name on the given document, and returns
 * the log's lines. Segment and the Where filters cut those lines down to the part a test checks.
 * Passing newPlugin as false reuses the plug-in state from the previous send, which the resend
 * tests use to see what a second send leaves out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using KeyShot;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Xunit;

// The tests share the plug-in instance, the active document and the bridge.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExportTests
{
    /// <summary>
    /// Entry point of the native bridge library: Send passes the log path before running the
    /// command and null after it, then reads the lines written in between.
    /// </summary>
    [DllImport("RenderingBridge")] private static extern void bridgeOutput(string path);

    /// <summary>
    /// The process id in the file name gives separate test processes separate log files.
    /// </summary>
    private static readonly string log = Path.Combine(Path.GetTempPath(), $"bridge-{Environment.ProcessId}.log");

    /// <summary>Runs the command on doc as the host does, loading the plug-in anew unless told not to.</summary>
    private static List<string> Send(RhinoDoc doc, bool newPlugin = true)
    {
        // Constructing a new plug-in and command makes the send a first one, which exports
        // everything. Tests that check resending pass false so the state from the earlier send is
        // kept.
        if (newPlugin)
        {
            new KeyShotPlugin();
            new KeyShotRenderCommand();
        }
        // The command exports whatever document is active, so doc has to be made active before the
        // script runs.
        RhinoDoc.ActiveDoc = doc;
        bridgeOutput(log);
        // RunScript must report success; false turns off echoing the command.
        Assert.True(RhinoApp.RunScript("KeyShot", false));
        bridgeOutput(null);
        return File.ReadAllLines(log).ToList();
    }

    /// <summary>The lines from the first that starts with from to the next that starts with to.</summary>
    private static List<string> Segment(List<string> lines, string from, string to)
    {
        int start = lines.FindIndex(l => l.StartsWith(from));
        return lines.GetRange(start, lines.FindIndex(start, l => l.StartsWith(to)) - start + 1);
    }

    private static Layer AddLayer(RhinoDoc doc, string name, Layer parent = null)
    {
        // A grey of 128 is what gives the expected material name "L:128:128:128" and the diffuse
        // 0.501961, since 128 / 255 is about 0.501961. Guid.Empty as parent makes a top-level
        // layer.
        var layer = new Layer { Name = name, ParentLayerId = parent?.Id ?? Guid.Empty, Color = Color.FromArgb(128, 128, 128) };
        doc.Layers.Add(layer);
        return layer;
    }

    private static RhinoDoc Doc(out Layer layer)
    {
        // The export drops the ".3dm" extension when it names the document group, as "Part.3dm"
        // becoming "Part" shows.
        var doc = new RhinoDoc { Name = "D.3dm" };
        layer = AddLayer(doc, "L");
        return doc;
    }

    private static T Add<T>(RhinoDoc doc, Layer layer, T obj, string name) where T : RhinoObject
    {
        // The name may be null; the unnamed-object test relies on that to get the layer name in
        // its place.
        obj.Attributes.Name = name;
        obj.Attributes.LayerIndex = layer.Index;
        doc.Objects.Add(obj);
        return obj;
    }

    /// <summary>
    /// One quad face with a normal and a UV per vertex. The export splits it into the triangles 0 1
    /// 2 and 0 2 3, which gives "addIndices [0 1 2 0 2 3]".
    /// </summary>
    private static Mesh Quad()
    {
        var mesh = new Mesh();
        mesh.Vertices.AddRange(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0) });
        mesh.Faces.Add(new MeshFace(0, 1, 2, 3));
        mesh.Normals.AddRange(Enumerable.Repeat(new Vector3f(0, 0, 1), 4));
        mesh.TextureCoordinates.AddRange(new[] { new Point2f(0, 0), new Point2f(1, 0), new Point2f(1, 1), new Point2f(0, 1) });
        return mesh;
    }

    /// <summary>
    /// With no faces passed, the mesh has vertices but nothing to draw; the SubD test uses such a
    /// mesh to check that it is skipped.
    /// </summary>
    private static Mesh Triangle(params MeshFace[] faces)
    {
        var mesh = new Mesh();
        mesh.Vertices.AddRange(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(0, 1, 0) });
        mesh.Faces.AddRange(faces);
        return mesh;
    }

    /// <summary>One face: an order 3 by 2 surface with weight 2 on its middle row, an outer and an inner loop.</summary>
    private static Brep Plate()
    {
        // U has 3 control points of order 3, so it needs 3 + 3 - 2 = 4 knots. The export writes
        // each knot vector with one more copy at each end, so [0 0 2 2] becomes [0 0 0 2 2 2] and
        // [0 1] becomes [0 0 1 1].
        var surface = new NurbsSurface(3, 2, 3, 2);
        surface.KnotsU.AddRange(new[] { 0.0, 0, 2, 2 });
        surface.KnotsV.AddRange(new[] { 0.0, 1 });
        for (int u = 0; u < 3; u++)
            for (int v = 0; v < 2; v++)
                surface.Points.SetControlPoint(u, v, new ControlPoint(u, v, 0, u == 1 ? 2 : 1));
        var face = new BrepFace(surface);
        // The outer loop comes first and is sent with "addTrimInside 1"; the inner loop is sent
        // with "addTrimInside 0".
        foreach (var type in new[] { BrepLoopType.Outer, BrepLoopType.Inner })
        {
            // A straight order 2 trim with knots [0 1], sent as "addTrimKnots [0 0 1 1]" over the
            // domain 0 to 1.
            var trim = new NurbsCurve(2);
            trim.Knots.AddRange(new[] { 0.0, 1 });
            trim.Points.AddRange(new[] { new ControlPoint(0, 0, 0), new ControlPoint(1, 1, 0) });
            var loop = new BrepLoop { LoopType = type };
            loop.Trims.Add(new BrepTrim(trim));
            face.Loops.Add(loop);
        }
        var brep = new Brep();
        brep.Faces.Add(face);
        return brep;
    }

    private static ViewportInfo Viewport(double aspect, bool parallel)
    {
        // Only the aspect and the projection vary between callers; a parallel projection is sent
        // as "setProjection 1".
        return new ViewportInfo { Name = "Perspective", CameraLocation = new Point3d(1, 2, 3), CameraDirection = new Vector3d(0, 1, 0), CameraUp = new Vector3d(0, 0, 1), FrustumAspect = aspect, Camera35mmLensLength = 50, IsParallelProjection = parallel };
    }

    private static RenderMaterial Render(string name)
    {
        // The fresh Id matters: a render material whose simulation has Guid.Empty as its Id is
        // passed over when the material is chosen.
        return new RenderMaterial { Simulation = new Material { Id = Guid.NewGuid(), Name = name } };
    }

    [Fact]
    public void ViewportsThenNamedViewsBecomeCameras()
    {
        // The active viewport is sent first and the named view after it, each as one camera block
        // of seven lines, so Take(14) covers both.
        var doc = new RhinoDoc();
        doc.Views.Add(new RhinoView { ActiveViewport = Viewport(1.5, false) });
        doc.NamedViews.Add(new ViewInfo { Name = "Saved", Viewport = Viewport(0.5, true) });
        Assert.Equal(new[]
        {
            "beginCamera \"Perspective\"", "setLocation 1 2 3", "setDirection 0 1 0", "setUp 0 0 1", "setProjection 0", "setFov 39.5978", "endCamera",
            "beginCamera \"Saved\"", "setLocation 1 2 3", "setDirection 0 1 0", "setUp 0 0 1", "setProjection 1", "setFov 26.9915", "endCamera",
        }, Send(doc).Take(14));
    }

    [Fact]
    public void ACameraNameIsSentOnceASendAndAgainOnTheNext()
    {
        var doc = new RhinoDoc();
        doc.Views.Add(new RhinoView { ActiveViewport = Viewport(1, false) });
        // The named view repeats the viewport's name, so a send holds only one camera of that
        // name, while a second send with the same plug-in sends it again.
        doc.NamedViews.Add(new ViewInfo { Name = "Perspective", Viewport = Viewport(1, true) });
        Assert.Single(Send(doc), l => l.StartsWith("beginCamera"));
        Assert.Single(Send(doc, false), l => l.StartsWith("beginCamera"));
    }

    [Fact]
    public void VisibleLayersNestAsGroupsInTheDocumentGroup()
    {
        var doc = new RhinoDoc { Name = "Part.3dm" };
        var parent = AddLayer(doc, "A");
        // Of these layers only A and its child B form groups. C is hidden, E is deleted, and their
        // children D and F are left out with them, as is the object on C.
        AddLayer(doc, "B", parent);
        var hidden = AddLayer(doc, "C");
        hidden.IsVisible = false;
        AddLayer(doc, "D", hidden);
        var deleted = AddLayer(doc, "E", parent);
        deleted.IsDeleted = true;
        AddLayer(doc, "F", deleted);
        var obj = Add(doc, parent, new MeshObject(Quad()), "M");
        Add(doc, hidden, new MeshObject(Quad()), "Unseen");
        // Each object gets its own group named after it with its id in upper case, inside its
        // layer's group and the document's group.
        Assert.Equal(new[]
        {
            "beginGroup \"Part\"", "beginGroup \"A\"", $"beginGroup \"M({obj.Id.ToString().ToUpper()})\"", "endGroup",
            "beginGroup \"B\"", "endGroup", "endGroup", "endGroup",
        }, Send(doc).Where(l => l.Contains("Group")));
    }

    [Fact]
    public void UnnamedDocumentAndObjectTakeUntitledAndTheLayerName()
    {
        var doc = Doc(out var layer);
        // With no name the document group becomes "Untitled". With no object name, the layer name
        // is used for both the object's group and its triangle object.
        doc.Name = null;
        var obj = Add(doc, layer, new MeshObject(Quad()), null);
        var lines = Send(doc);
        Assert.Equal("beginGroup \"Untitled\"", lines[0]);
        Assert.Contains($"beginGroup \"L({obj.Id.ToString().ToUpper()})\"", lines);
        Assert.Contains("beginTriangleObject \"L\"", lines);
    }

    [Fact]
    public void MeshObjectBecomesATriangleObjectAndAnInstance()
    {
        var doc = Doc(out var layer);
        Add(doc, layer, new MeshObject(Quad()), "M");
        Assert.Equal(new[]
        {
            "setFlags 14", "beginTriangleObject \"M\"", "addVertices [0 0 0 1 0 0 1 1 0 0 1 0]", "addIndices [0 1 2 0 2 3]",
            "addNormals [0 0 1 0 0 1 0 0 1 0 0 1]", "addUvs [0 0 1 0 1 1 0 1]", "endTriangleObject 1",
            "beginInstanceObject \"M\"", "setInstanceId 1", "setMaterialName \"L:128:128:128\"", "setDiffuse 0.501961 0.501961 0.501961",
            "endInstanceObject", "endGroup",
        }, Segment(Send(doc), "setFlags 14", "endGroup"));
    }

    [Fact]
    public void PolysurfaceSendsItsMeshesAndEveryFaceAsTrimmedNurbs()
    {
        var doc = Doc(out var layer);
        // The brep sends its render meshes as a triangle object and its faces as a NURBS object;
        // the triangle object ends with id 1 and the NURBS object with id 2.
        Add(doc, layer, new BrepObject(Plate()) { RenderMeshes = new[] { Quad() } }, "P");
        var lines = Send(doc);
        Assert.Contains("beginTriangleObject \"P\"", lines);
        // The trim lines are the same for both loops, so the list is built once and addTrimInside
        // is put in after the count line.
        string[] trim = { "addTrimCount 1", "addTrimOrder 2", "addTrimKnots [0 0 1 1]", "addTrimDomain 0 1", "addTrimControlPoint 0 0 1", "addTrimControlPoint 1 1 1" };
        Assert.Equal(new[]
        {
            "beginNURBSObject \"P\"", "setNURBSParams 0 2 0 1 3 2", "addSurfaceKnots [0 0 0 2 2 2] [0 0 1 1]",
            "addSurfaceControlPoint 0 0 0 1", "addSurfaceControlPoint 1 0 0 2", "addSurfaceControlPoint 2 0 0 1",
            "addSurfaceControlPoint 0 1 0 1", "addSurfaceControlPoint 1 1 0 2", "addSurfaceControlPoint 2 1 0 1",
        }.Concat(trim.Take(1)).Append("addTrimInside 1").Concat(trim.Skip(1))
         .Concat(trim.Take(1)).Append("addTrimInside 0").Concat(trim.Skip(1))
         .Concat(new[] { "endNURBSObject 2", "beginNURBSInstance \"P\"", "setInstanceId 2" }),
            Segment(lines, "beginNURBSObject", "setInstanceId"));
    }

    [Fact]
    public void ExtrusionSendsItsMeshesAndTheFacesOfItsBrepForm()
    {
        var doc = Doc(out var layer);
        Add(doc, layer, new ExtrusionObject(new Extrusion(Plate())) { RenderMeshes = new[] { Quad() } }, "E");
        // Only begin and end lines are kept, so the test checks the order of the blocks and not
        // their contents.
        var lines = Send(doc).Where(l => l.StartsWith("begin") || l.StartsWith("end")).ToList();
        Assert.Equal(new[]
        {
            "beginTriangleObject \"E\"", "endTriangleObject 1", "beginInstanceObject \"E\"", "endInstanceObject",
            "beginNURBSObject \"E\"", "endNURBSObject 2", "beginNURBSInstance \"E\"", "endNURBSInstance",
        }, Segment(lines, "beginTriangleObject", "endNURBSInstance"));
    }

    [Fact]
    public void SubDSendsItsRenderMeshesAsOneTriangleObject()
    {
        var doc = Doc(out var layer);
        // The empty middle mesh adds no vertices, so the third mesh's indices are shifted by the
        // first mesh's three vertices to 3 4 5, and only two addVertices lines are sent.
        var meshes = new[] { Triangle(new MeshFace(0, 1, 2)), Triangle(), Triangle(new MeshFace(0, 1, 2)) };
        Add(doc, layer, new SubDObject { RenderMeshes = meshes }, "S");
        var lines = Send(doc);
        Assert.Equal(new[] { "addIndices [0 1 2]", "addIndices [3 4 5]" }, lines.Where(l => l.StartsWith("addIndices")));
        Assert.Equal(2, lines.Count(l => l.StartsWith("addVertices")));
        Assert.Equal(new[] { "endTriangleObject 1", "beginInstanceObject \"S\"", "setInstanceId 1" }, Segment(lines, "endTriangleObject", "setInstanceId"));
    }

    [Fact]
    public void BlockInstanceIsAGroupOfItsMembersWithItsTransform()
    {
        var doc = Doc(out var layer);
        var member = new MeshObject(Quad());
        var xform = Transform.Identity;
        // Entry [0, 3] is the x translation. The export writes the matrix column by column, so the
        // 5 shows up as the thirteenth number.
        xform[0, 3] = 5;
        Add(doc, layer, new InstanceObject(new InstanceDefinition("Bolt", member), xform), null);
        // Skip(2) passes over the document group and the layer group. An instance with no name
        // takes the definition's name, "Bolt".
        var lines = Send(doc).Where(l => l.Contains("Group") || l.StartsWith("transform") || l.StartsWith("beginTriangleObject")).ToList();
        Assert.Equal(new[]
        {
            "beginGroup \"Bolt\"", $"beginGroup \"Bolt({member.Id.ToString().ToUpper()})\"", "beginTriangleObject \"Bolt\"", "endGroup",
            "transform [1 0 0 0 0 1 0 0 0 0 1 0 5 0 0 1]", "endGroup",
        }, lines.Skip(2).Take(6));
    }

    [Fact]
    public void MaterialSendsItsValuesTypeAndTextureMaps()
    {
        var doc = Doc(out var layer);
        // Texture file names are looked up in the bitmap table. "missing" has no entry, so no bump
        // texture path is sent, but its scale still is.
        doc.Bitmaps["wood"] = "/textures/wood.png";
        var material = new Material
        {
            Id = Guid.NewGuid(), Name = "Steel", RenderMaterial = new RenderMaterial { TypeName = "Metal" },
            PhysicallyBased = new PhysicallyBasedMaterial { BaseColor = new Color4f(0.1f, 0.2f, 0.3f, 1), Specular = 0.5, Roughness = 0.25, Metallic = 1, OpacityIOR = 1.5 },
        };
        material.SetTexture(new Texture { FileName = "wood" }, TextureType.Diffuse);
        var bump = new Texture { FileName = "missing" };
        // The scales 2 and 4 are sent as their reciprocals, giving "setBumpTextureScale 0.5 0.25".
        // The transparency texture is disabled and sends no lines.
        bump.UvwTransform[0, 0] = 2;
        bump.UvwTransform[1, 1] = 4;
        material.SetTexture(bump, TextureType.Bump);
        material.SetTexture(new Texture { FileName = "wood", Enabled = false }, TextureType.Transparency);
        Add(doc, layer, new MeshObject(Quad()) { Material = material }, "M");
        Assert.Equal(new[]
        {
            "setMaterialName \"Steel\"", "setDiffuse 0.1 0.2 0.3", "setSpecular 0.5", "setRoughness 0.25", "setMetallic 1", "setIOR 1.5", "setMaterialType 1",
            "setDiffuseTexture \"/textures/wood.png\"", "setDiffuseTextureScale 1 1", "setBumpTextureScale 0.5 0.25", "endInstanceObject",
        }, Segment(Send(doc), "setMaterialName", "endInstanceObject"));
    }

    [Theory]
    [InlineData("Plastic", 0)]
    [InlineData("Metal", 1)]
    [InlineData("Glass", 2)]
    [InlineData("Paint", 5)]
    [InlineData("Gem", 6)]
    [InlineData("Wood", 4)]
    public void RenderMaterialTypeNameGivesTheMaterialType(string typeName, int type)
    {
        var doc = Doc(out var layer);
        var pbr = new PhysicallyBasedMaterial { BaseColor = new Color4f(0.1f, 0.2f, 0.3f, 1), Emission = new Color4f(1, 0.5f, 0, 1) };
        // The material has no name, so it is sent as "(unnamed)"; the type name sets
        // setMaterialType as the inline data lists.
        var material = new Material { Id = Guid.NewGuid(), PhysicallyBased = pbr, RenderMaterial = new RenderMaterial { TypeName = typeName } };
        Add(doc, layer, new MeshObject(Quad()) { Material = material }, "M");
        Assert.Equal(new[] { "setMaterialName \"(unnamed)\"", "setDiffuse 0.1 0.2 0.3", $"setMaterialType {type}" },
            Send(doc).Where(l => l.StartsWith("setMaterial") || l.StartsWith("setDiffuse")));
        // An Emission type sends a second setDiffuse with the emission colour and type 3.
        material.RenderMaterial.TypeName = "Emission";
        Assert.Equal(new[] { "setDiffuse 0.1 0.2 0.3", "setDiffuse 1 0.5 0", "setMaterialType 3" },
            Send(doc).Where(l => l.StartsWith("setMaterialType") || l.StartsWith("setDiffuse")));
    }

    [Fact]
    public void MaterialComesFromTheFirstSourceThatGivesOne()
    {
        var doc = Doc(out var layer);
        layer.RenderMaterial = Render("Layer render");
        var obj = Add(doc, layer, new MeshObject(Quad()) { RenderMaterial = Render("Object render") }, "M");
        obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
        obj.Attributes.ObjectColor = Color.Red;
        obj.Material = new Material { Id = Guid.NewGuid(), Name = "Own" };
        // Each call sends the document again with a new plug-in, so every change below is tested
        // on its own.
        string Name() => Send(doc).Single(l => l.StartsWith("setMaterialName"));

        // Checked in order: the object's own material, unless it is the default or has no Id; then
        // the object's render material, if its simulation Id is not empty; then the layer's render
        // material; then a colour material from the object or the layer.
        Assert.Equal("setMaterialName \"Own\"", Name());
        obj.Material.IsDefaultMaterial = true;
        Assert.Equal("setMaterialName \"Object render\"", Name());
        obj.Material = new Material { Name = "No id" };
        Assert.Equal("setMaterialName \"Object render\"", Name());
        obj.RenderMaterial.Simulation.Id = Guid.Empty;
        Assert.Equal("setMaterialName \"Layer render\"", Name());
        layer.RenderMaterial = null;
        Assert.Equal("setMaterialName \"Color:255:0:0\"", Name());
        obj.Attributes.ColorSource = ObjectColorSource.ColorFromLayer;
        Assert.Equal("setMaterialName \"L:128:128:128\"", Name());
    }

    [Fact]
    public void SecondSendResendsOnlyWhatChanged()
    {
        var doc = Doc(out var layer);
        var mesh = Add(doc, layer, new MeshObject(Quad()), "A");
        var brep = Add(doc, layer, new BrepObject(Plate()) { RenderMeshes = new[] { Quad() } }, "B");
        Add(doc, layer, new MeshObject(Quad()), "C");
        Send(doc);
        var unchanged = Send(doc, false);
        // None of the three objects changed, so each is sent only as "setFlags 10" with no object
        // block.
        Assert.Equal(3, unchanged.Count(l => l == "setFlags 10"));
        Assert.DoesNotContain(unchanged, l => l.StartsWith("begin") && l.Contains("Object"));

        // Committing the brep resends both its triangle and NURBS objects, and renaming resends
        // the mesh under its new name; the unchanged "C" is not sent.
        brep.CommitChanges();
        mesh.Attributes.Name = "A2";
        Assert.Equal(new[] { "beginTriangleObject \"A2\"", "beginTriangleObject \"B\"", "beginNURBSObject \"B\"" },
            Send(doc, false).Where(l => l.StartsWith("beginTriangleObject") || l.StartsWith("beginNURBSObject")));
    }

    [Fact]
    public void RenamedOrReshownLayerResendsEverythingBelowIt()
    {
        var doc = Doc(out var root);
        Add(doc, AddLayer(doc, "C", root), new MeshObject(Quad()), "X");
        Send(doc);
        Assert.DoesNotContain("beginTriangleObject \"X\"", Send(doc, false));
        // Renaming a layer resends the objects on its child layers.
        root.Name = "R";
        Assert.Contains("beginTriangleObject \"X\"", Send(doc, false));
        // Hiding the root drops its children from the send, and showing it again sends them once
        // more.
        root.IsVisible = false;
        Assert.DoesNotContain("beginTriangleObject \"X\"", Send(doc, false));
        root.IsVisible = true;
        Assert.Contains("beginTriangleObject \"X\"", Send(doc, false));
    }
}
