// Stand-in for the host, Rhino (a CAD program): not Rhino, only the types and members that the
// plug-in, the example and the tests call, as plain data given by whoever builds the document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    public enum ObjectType { Brep, Mesh, Extrusion, SubD, InstanceReference }

    public enum ObjectColorSource { ColorFromLayer, ColorFromObject }

    public enum TextureType { Diffuse, Bump, Transparency }

    public class ObjectAttributes
    {
        public Guid ObjectId { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
    }

    public abstract class RhinoObject
    {
        private static uint lastSerialNumber;
        private Mesh[] meshes;

        protected RhinoObject(ObjectType objectType)
        {
            ObjectType = objectType;
            CommitChanges();
        }

        public ObjectType ObjectType { get; }
        public ObjectAttributes Attributes { get; } = new ObjectAttributes();
        public Guid Id => Attributes.ObjectId;
        public string Name => Attributes.Name;
        public bool Visible { get; set; } = true;
        public uint RuntimeSerialNumber { get; private set; }
        public Material Material { get; set; }
        public RenderMaterial RenderMaterial { get; set; }
        /// <summary>The meshes that CreateMeshes makes for rendering.</summary>
        public Mesh[] RenderMeshes { get; set; } = new Mesh[0];

        /// <summary>The object's own material, else a default one.</summary>
        public Material GetMaterial(bool frontMaterial)
        {
            // frontMaterial is ignored, and so are the layer's and the parent's materials: only
            // the object's own Material or a new default comes back, while Rhino picks the
            // material by the attributes' material source.
            return Material ?? new Material { IsDefaultMaterial = true };
        }

        public RenderMaterial GetRenderMaterial(bool frontMaterial)
        {
            return RenderMaterial;
        }

        /// <summary>The render meshes made so far: none until CreateMeshes runs.</summary>
        public Mesh[] GetMeshes(MeshType meshType)
        {
            return meshes;
        }

        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            // None of the three arguments is used: the meshes are the RenderMeshes given, while
            // Rhino computes render meshes from the object's geometry with the meshing parameters.
            meshes = RenderMeshes;
            return meshes.Length;
        }

        /// <summary>Takes the object's changes: a new serial number, and its meshes made again.</summary>
        public bool CommitChanges()
        {
            RuntimeSerialNumber = ++lastSerialNumber;
            meshes = new Mesh[0];
            return true;
        }
    }

    public class BrepObject : RhinoObject
    {
        public BrepObject(Brep brep) : base(ObjectType.Brep) { BrepGeometry = brep; }
        public Brep BrepGeometry { get; }
    }

    public class ExtrusionObject : RhinoObject
    {
        public ExtrusionObject(Extrusion extrusion) : base(ObjectType.Extrusion) { ExtrusionGeometry = extrusion; }
        public Extrusion ExtrusionGeometry { get; }
    }

    public class MeshObject : RhinoObject
    {
        public MeshObject(Mesh mesh) : base(ObjectType.Mesh) { MeshGeometry = mesh; }
        public Mesh MeshGeometry { get; }
    }

    public class SubDObject : RhinoObject
    {
        public SubDObject() : base(ObjectType.SubD) { }
    }

    public class InstanceObject : RhinoObject
    {
        public InstanceObject(InstanceDefinition definition, Transform xform) : base(ObjectType.InstanceReference)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform { get; }
    }

    /// <summary>A block definition; its member objects belong to it, not to a layer's objects.</summary>
    public class InstanceDefinition
    {
        private readonly RhinoObject[] objects;

        public InstanceDefinition(string name, params RhinoObject[] objects)
        {
            Name = name;
            this.objects = objects;
        }

        public string Name { get; }
        public int ObjectCount => objects.Length;

        public RhinoObject Object(int index)
        {
            return objects[index];
        }
    }

    public class Layer
    {
        internal LayerTable table;

        public Guid Id { get; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
        public Guid ParentLayerId { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsDeleted { get; set; }
        public Color Color { get; set; }
        public RenderMaterial RenderMaterial { get; set; }

        /// <summary>The layers whose parent this one is, or null when there are none.</summary>
        public Layer[] GetChildren()
        {
            Layer[] children = table.Where(l => l.ParentLayerId == Id).ToArray();
            return children.Length > 0 ? children : null;
        }
    }

    public class Material
    {
        private readonly Dictionary<TextureType, Texture> textures = new Dictionary<TextureType, Texture>();

        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsDefaultMaterial { get; set; }
        public Color DiffuseColor { get; set; }
        public Color SpecularColor { get; set; }
        public double Reflectivity { get; set; }
        public double Shine { get; set; }
        public static double MaxShine => 255.0;
        public PhysicallyBasedMaterial PhysicallyBased { get; set; }
        public bool IsPhysicallyBased => PhysicallyBased != null;
        public RenderMaterial RenderMaterial { get; set; }

        public Texture GetTexture(TextureType which)
        {
            return textures.TryGetValue(which, out Texture texture) ? texture : null;
        }

        public bool SetTexture(Texture texture, TextureType which)
        {
            textures[which] = texture;
            return true;
        }
    }

    public class PhysicallyBasedMaterial
    {
        public Color4f BaseColor { get; set; }
        public Color4f Emission { get; set; }
        public double Specular { get; set; }
        public double Roughness { get; set; }
        public double Metallic { get; set; }
        public double OpacityIOR { get; set; }
    }

    public class Texture
    {
        public string FileName { get; set; }
        public bool Enabled { get; set; } = true;
        public Transform UvwTransform { get; set; } = Transform.Identity;
    }

    public class ViewportInfo
    {
        public string Name { get; set; }
        public Point3d CameraLocation { get; set; }
        public Vector3d CameraDirection { get; set; }
        public Vector3d CameraUp { get; set; }
        public double FrustumAspect { get; set; }
        public double Camera35mmLensLength { get; set; }
        public bool IsParallelProjection { get; set; }
    }

    public class ViewInfo
    {
        public string Name { get; set; }
        public ViewportInfo Viewport { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> layers = new List<Layer>();

        public int Add(Layer layer)
        {
            layer.Index = layers.Count;
            layer.table = this;
            layers.Add(layer);
            return layer.Index;
        }

        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectTable
    {
        private readonly List<RhinoObject> objects = new List<RhinoObject>();

        /// <summary>Adds the object to the layer of its attributes' LayerIndex.</summary>
        public Guid Add(RhinoObject obj)
        {
            objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject[] FindByLayer(Layer layer)
        {
            return objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        }
    }

    /// <summary>The document's textures: file paths by texture name.</summary>
    public class BitmapTable : Dictionary<string, string>
    {
        /// <summary>Gives the file path held for the name; fileName stays null when there is none.</summary>
        public bool Find(string name, bool createFile, out string fileName)
        {
            // createFile is ignored and the lookup only finds paths put into the dictionary, while
            // Rhino can write an embedded bitmap out to a file when createFile is true.
            return TryGetValue(name, out fileName);
        }
    }

    public class ViewTable : List<RhinoView>
    {
    }

    public class NamedViewTable : List<ViewInfo>
    {
    }
}
