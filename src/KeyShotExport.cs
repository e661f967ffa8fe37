/*
 * Walks a Rhino document and streams its cameras, layer tree, objects, meshes, trimmed NURBS faces
 * and materials to UnsafeNativeMethods as nested begin/end pairs (group, camera, triangle or NURBS
 * object, instance). outputDocument is the entry point. It sends viewport and named-view cameras,
 * then opens one document group and recurses through root layers, their objects and child layers.
 * Geometry is sent as a triangle object and/or per-face NURBS objects whose native ids come back
 * through ref parameters. Those ids are cached in KeyShotPlugin.Instance.instanceMap and
 * nurbsInstanceMap, so later references in the same pass emit only instances with a material.
 * LayerDatas persists between passes and drives change detection, while the id maps and camera
 * names are cleared when each pass ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using KeyShotCommand;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.Render;


namespace KeyShot
{
    /// <summary>
    /// All members are static. State lives in cameraNames and in the maps on
    /// KeyShotPlugin.Instance, and native begin/end calls must stay paired and nested in the way
    /// outputDocument drives them.
    /// </summary>
    class KeyShotExport
    {
        public KeyShotExport()
        {
        }

        /// <summary>
        /// Holds the camera names already sent in the current outputDocument pass and is shared by
        /// outputViews and outputNamedViews. Because viewports go first, a named view whose name
        /// equals a viewport name is skipped. It is cleared at the end of outputDocument.
        /// </summary>
        private static List<String> cameraNames = new List<String>();

        /// <summary>
        /// Takes the first material source that yields something, in this order: the object's own
        /// non-default material, the object's render material simulated to a basic Material, the
        /// layer's render material, a generated material from the object colour when the colour
        /// comes from the object, and otherwise one from the layer colour. Generated names encode
        /// the colour, e.g. object colour (255,0,0) gives "Color:255:0:0" and a layer "Walls"
        /// coloured (128,128,128) gives "Walls:128:128:128".
        /// </summary>
        private static Material getMaterial(RhinoObject obj, Layer layer)
        {
            Material resultMaterial = null;

            bool useObjectColor = false;


            // The argument true asks for the front-face material. A default material or one whose
            // Id is Guid.Empty falls through to the render-material checks.
            Material objMaterial = obj.GetMaterial(true);
            if (objMaterial != null && !objMaterial.IsDefaultMaterial && objMaterial.Id != Guid.Empty)
            {
                resultMaterial = objMaterial;
                return resultMaterial;
            }

            if (!useObjectColor)
            {
                RenderMaterial renderMaterial = obj.GetRenderMaterial(true);
                if (renderMaterial != null && renderMaterial.Id != Guid.Empty)
                {
                    // SimulateMaterial fills a fresh Material with a basic approximation of the
                    // render material, allowing texture generation. The result is accepted only if
                    // it carries an Id.
                    Material simulatedMaterial = new Material();
                    renderMaterial.SimulateMaterial(ref simulatedMaterial, RenderTexture.TextureGeneration.Allow);

                    if (simulatedMaterial != null && simulatedMaterial.Id != Guid.Empty)
                    {
                        resultMaterial = simulatedMaterial;
                        return resultMaterial;
                    }
                }
            }

            if (!useObjectColor)
            {

                // Unlike the object branch, the layer's simulated material is returned without an
                // Id check, so any layer with a render material ends the search here.
                RenderMaterial renderMaterial = layer.RenderMaterial;
                if (renderMaterial != null)
                {
                    Material simulatedMaterial = new Material();
                    renderMaterial.SimulateMaterial(ref simulatedMaterial, RenderTexture.TextureGeneration.Allow);
                    if (simulatedMaterial != null)
                    {
                        resultMaterial = simulatedMaterial;
                        return resultMaterial;
                    }
                }
            }
            
            if (!useObjectColor && obj.Attributes.ColorSource == ObjectColorSource.ColorFromObject)
            {
                // Both generated fallbacks share white specular, full reflectivity and maximum
                // shine; only the diffuse colour and the name differ.
                resultMaterial = new Material();
                resultMaterial.DiffuseColor = obj.Attributes.ObjectColor;
                resultMaterial.SpecularColor = Color.White;
                resultMaterial.Reflectivity = 1;
                resultMaterial.Shine = Material.MaxShine;
                resultMaterial.Name = System.String.Format("Color:{0}:{1}:{2}", resultMaterial.DiffuseColor.R, resultMaterial.DiffuseColor.G, resultMaterial.DiffuseColor.B);
                return resultMaterial;
            }

            if (!useObjectColor)
            {

                resultMaterial = new Material();
                resultMaterial.DiffuseColor = layer.Color;
                resultMaterial.SpecularColor = Color.White;
                resultMaterial.Reflectivity = 1;
                resultMaterial.Shine = Material.MaxShine;
                var layerName = layer.Name;
                resultMaterial.Name = System.String.Format("{0}:{1}:{2}:{3}", layerName, resultMaterial.DiffuseColor.R, resultMaterial.DiffuseColor.G, resultMaterial.DiffuseColor.B);
                return resultMaterial;
            }
            return resultMaterial;
        }

        /// <summary>
        /// Sends one material, starting with setMaterialName, into whatever instance the caller has
        /// opened. Physically based materials send base colour, specular, roughness, metallic and
        /// IOR, plus a type code chosen from the render material's type name. Other materials send
        /// only the diffuse colour. Diffuse, bump and transparency textures follow when they are
        /// enabled and named.
        /// </summary>
        private static void outputMaterial(Material material)
        {
            // A null or empty name becomes "(unnamed)", so the native side always receives a name.
            string materialName = "(unnamed)";
            if (!string.IsNullOrEmpty(material.Name))
            {
                materialName = material.Name;
            }
            UnsafeNativeMethods.setMaterialName(Encoding.UTF8.GetBytes(materialName));

            if (material.IsPhysicallyBased)
            {
                PhysicallyBasedMaterial thePBRMaterial = material.PhysicallyBased;

                // Base colour components are sent as they are, whereas the non-PBR branch below
                // divides byte colours by 255.
                UnsafeNativeMethods.setDiffuse(thePBRMaterial.BaseColor.R, thePBRMaterial.BaseColor.G, thePBRMaterial.BaseColor.B);

                UnsafeNativeMethods.setSpecular((float)thePBRMaterial.Specular);
                UnsafeNativeMethods.setRoughness((float)thePBRMaterial.Roughness);
                UnsafeNativeMethods.setMetallic((float)thePBRMaterial.Metallic);
                UnsafeNativeMethods.setIOR((float)thePBRMaterial.OpacityIOR);

                RenderMaterial renderMaterial = material.RenderMaterial;
                if (renderMaterial != null)
                {
                    // Each recognised type name maps to a fixed numeric code, and unrecognised
                    // names map to 4. "Emission" first overwrites the diffuse colour just sent
                    // with its emission colour. With no render material, no type code is sent.
                    string renderMatType = renderMaterial.TypeName;
                    if (renderMatType == "Plastic")
                    {
                        UnsafeNativeMethods.setMaterialType(0);
                    }
                    else if (renderMatType == "Metal")
                    {
                        UnsafeNativeMethods.setMaterialType(1);
                    }
                    else if (renderMatType == "Glass")
                    {
                        UnsafeNativeMethods.setMaterialType(2);
                    }
                    else if (renderMatType == "Metal")
                    {
                        UnsafeNativeMethods.setMaterialType(1);
                    }
                    else if (renderMatType == "Emission")
                    {
                        UnsafeNativeMethods.setDiffuse(thePBRMaterial.Emission.R, thePBRMaterial.Emission.G, thePBRMaterial.Emission.B);
                        UnsafeNativeMethods.setMaterialType(3);
                    }
                    else if (renderMatType == "Paint")
                    {
                        UnsafeNativeMethods.setMaterialType(5);
                    }
                    else if (renderMatType == "Gem")
                    {
                        UnsafeNativeMethods.setMaterialType(6);
                    }
                    else
                    {
                        UnsafeNativeMethods.setMaterialType(4);
                    }
                }

            }
            else
            {
                // System.Drawing colour bytes are scaled to the 0..1 range, e.g. R 255 becomes 1.0
                // and 128 becomes about 0.502.
                UnsafeNativeMethods.setDiffuse(material.DiffuseColor.R / 255.0f, material.DiffuseColor.G / 255.0f, material.DiffuseColor.B / 255.0f);
            }

            Texture diffuseTexture = material.GetTexture(TextureType.Diffuse);
            if (diffuseTexture != null && diffuseTexture.Enabled && diffuseTexture.FileName.Length > 0)
            {
                String diffuseTextureFile = null;
                // Find resolves the texture name through the document bitmap table. With
                // createFile true, an embedded bitmap can be written out, and its path comes back
                // in the out parameter.
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(diffuseTexture.FileName, true, out diffuseTextureFile);
                if (diffuseTextureFile != null && diffuseTextureFile.Length > 0)
                {
                    UnsafeNativeMethods.setDiffuseTexture(Encoding.UTF8.GetBytes(diffuseTextureFile));
                }
                // The scale is the inverse of the UVW transform's diagonal, e.g. a transform
                // scaling u by 4 and v by 2 gives 0.25 and 0.5. It is sent even when Find returned
                // no path.
                UnsafeNativeMethods.setDiffuseTextureScale(1.0f / (float)diffuseTexture.UvwTransform[0, 0], 1.0f / (float)diffuseTexture.UvwTransform[1, 1]);
            }

            Texture bumpTexture = material.GetTexture(TextureType.Bump);
            if (bumpTexture != null && bumpTexture.Enabled && bumpTexture.FileName.Length > 0)
            {
                String bumpTextureFile = null;
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(bumpTexture.FileName, true, out bumpTextureFile);
                if (bumpTextureFile != null && bumpTextureFile.Length > 0)
                {
                    UnsafeNativeMethods.setBumpTexture(Encoding.UTF8.GetBytes(bumpTextureFile));
                }
                // Uses the same inverse-diagonal scale as the diffuse texture.
                UnsafeNativeMethods.setBumpTextureScale(1.0f / (float)bumpTexture.UvwTransform[0, 0], 1.0f / (float)bumpTexture.UvwTransform[1, 1]);
            }
            
            Texture transparencyTexture = material.GetTexture(TextureType.Transparency);
            if (transparencyTexture != null && transparencyTexture.Enabled && transparencyTexture.FileName.Length > 0)
            {
                String transparencyTextureFile = null;
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(transparencyTexture.FileName, true, out transparencyTextureFile);
                if (transparencyTextureFile != null && transparencyTextureFile.Length > 0)
                {
                    // The transparency texture is sent through the opacity setters.
                    UnsafeNativeMethods.setOpacityTexture(Encoding.UTF8.GetBytes(transparencyTextureFile));
                }
                UnsafeNativeMethods.setOpacityTextureScale(1.0f / (float)transparencyTexture.UvwTransform[0, 0], 1.0f / (float)transparencyTexture.UvwTransform[1, 1]);
            }
        }

        /// <summary>
        /// Appends one mesh to the triangle object the caller has opened: vertices, triangle
        /// indices, per-vertex normals and UVs. offset is the number of vertices earlier meshes of
        /// the same object have already added. Indices are shifted by it, and it then grows by this
        /// mesh's vertex count, e.g. after an 8-vertex mesh the next mesh's vertex 0 is sent as 8.
        /// </summary>
        private static void outputMesh(Rhino.Geometry.Mesh mesh, ref int offset) {


            // There are three floats per vertex, and the length passed is the float count, not the
            // vertex count.
            var vertices = mesh.Vertices.ToFloatArray();
            UnsafeNativeMethods.addVertices(vertices, vertices.Length);

            List<int> indices = new List<int>();

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var face = mesh.Faces[i];
                // A quad A,B,C,D is split along the A-C diagonal into A,B,C and A,C,D, so every
                // face reaches the native side as triangles.
                if (face.IsQuad)
                {
                    indices.Add(face.A + offset); indices.Add(face.B + offset); indices.Add(face.C + offset);
                    indices.Add(face.A + offset); indices.Add(face.C + offset); indices.Add(face.D + offset);
                }
                else
                {
                    indices.Add(face.A + offset); indices.Add(face.B + offset); indices.Add(face.C + offset);
                }
            }


            var index = indices.ToArray();
            UnsafeNativeMethods.addIndices(index, index.Length);

            // Raised only after the indices are built, so this mesh's own indices use the previous
            // offset.
            offset += mesh.Vertices.Count;

            List<float> normalList = new List<float>();
            // A mesh without normals or texture coordinates sends an empty array with length 0.
            foreach (var norm in mesh.Normals)
            {
                normalList.Add(norm.X);
                normalList.Add(norm.Y);
                normalList.Add(norm.Z);
            }
            var normals = normalList.ToArray();
            UnsafeNativeMethods.addNormals(normals, normals.Length);


            List<float> uvList = new List<float>();
            foreach (var uv in mesh.TextureCoordinates)
            {
                uvList.Add(uv.X);
                uvList.Add(uv.Y);
            }
            var uvs = uvList.ToArray();
            UnsafeNativeMethods.addUvs(uvs, uvs.Length);
        }

        /// <summary>
        /// Sends one surface's domain, orders, knot vectors and control net into the NURBS object
        /// the caller has opened.
        /// </summary>
        private static void outputNURBS(NurbsSurface nurbsSurf)
        {
            // Makes weights explicit so every control point sent below carries a weight.
            nurbsSurf.MakeRational();

            Interval domainU = nurbsSurf.Domain(0);
            Interval domainV = nurbsSurf.Domain(1);
            double uMin = domainU[0];
            double uMax = domainU[1];
            double vMin = domainV[0];
            double vMax = domainV[1];
            int orderU = nurbsSurf.OrderU;
            int orderV = nurbsSurf.OrderV;
            UnsafeNativeMethods.setNURBSParams(uMin, uMax, vMin, vMax, orderU, orderV);


            nurbsSurf.KnotsU.SuperfluousKnot(true);

            // RhinoCommon knot lists hold order + point count - 2 values, and repeating the first
            // and last knot gives the full order + point count length. For a cubic in U with 4
            // points, [0,0,0,1,1,1] is sent as [0,0,0,0,1,1,1,1].
            List<double> knotList = new List<double>();
            knotList.Add(nurbsSurf.KnotsU[0]);
            for (int i = 0; i < nurbsSurf.KnotsU.Count; i++)
            {
                knotList.Add(nurbsSurf.KnotsU[i]);
            }
            knotList.Add(nurbsSurf.KnotsU[nurbsSurf.KnotsU.Count - 1]);
            var knotsU = knotList.ToArray();

            List<double> VknotList = new List<double>();
            VknotList.Add(nurbsSurf.KnotsV[0]);
            for (int i = 0; i < nurbsSurf.KnotsV.Count; i++)
            {
                VknotList.Add(nurbsSurf.KnotsV[i]);
            }
            VknotList.Add(nurbsSurf.KnotsV[nurbsSurf.KnotsV.Count - 1]);
            var knotsV = VknotList.ToArray();

            UnsafeNativeMethods.addSurfaceKnots(knotsU, knotsU.Length, knotsV, knotsV.Length);


            // Control points go row by row with U varying fastest: every U point of V row 0, then
            // V row 1, and so on.
            for (int j = 0; j < nurbsSurf.Points.CountV; j++)
                for (int i = 0; i < nurbsSurf.Points.CountU; i++)
                {
                    ControlPoint controlPt = nurbsSurf.Points.GetControlPoint(i, j);
                    UnsafeNativeMethods.addSurfaceControlPoint(controlPt.Location.X, controlPt.Location.Y, controlPt.Location.Z, controlPt.Weight);
                }
        }

        /// <summary>
        /// Emits each brep face that converts to a NURBS surface as its own NURBS object with its
        /// trim loops, then an instance of it carrying the object's material. The returned id is
        /// appended to nurbsInstanceMap[obj.Id], a list this method reads by key but does not
        /// create, so callers set it up first. Faces whose conversion returns null are skipped.
        /// </summary>
        public static void outputBrep(Rhino.Geometry.Brep brep, RhinoObject obj, Layer layer, string objectName)
        {
            // Loop through the brep faces, and output each face as an individual NURBS surface. Each loop is an individual trim curve
            foreach (var face in brep.Faces)
            {
                // ToNurbsSurface gives the face's underlying untrimmed surface; the trimming is
                // described by the loops sent below.
                var nurbsSurf = face.ToNurbsSurface();

                if (nurbsSurf != null)
                {
                    UnsafeNativeMethods.beginNURBSObject(Encoding.UTF8.GetBytes(objectName));
                    outputNURBS(nurbsSurf);

                    // Process Trim Loops
                    foreach (var loop in face.Loops)
                    {
                        // For each loop the order is: trim count, inside flag, then each trim's
                        // order, knots, domain and control points.
                        UnsafeNativeMethods.addTrimCount(loop.Trims.Count);
                        int trimInside = 0;
                        // Outer loops are flagged 1 and inner loops, the holes, are flagged 0.
                        if (loop.LoopType == BrepLoopType.Inner)
                            trimInside = 0;
                        else
                            trimInside = 1;

                        UnsafeNativeMethods.addTrimInside(trimInside);

                        foreach (var trimCurve in loop.Trims)
                        {
                            // Trims lie in the face's two-dimensional parameter space, so only X
                            // and Y of each control point are sent, together with its weight.
                            NurbsCurve curve = trimCurve.ToNurbsCurve();

                            UnsafeNativeMethods.addTrimOrder(curve.Order);

                            // Uses the same end-knot padding as outputNURBS, e.g. a degree-1 trim
                            // with knots [0,1] is sent as [0,0,1,1].
                            List<double> knotList = new List<double>();
                            knotList.Add(curve.Knots[0]);
                            for (int i = 0; i < curve.Knots.Count; i++)
                            {
                                knotList.Add(curve.Knots[i]);
                            }
                            knotList.Add(curve.Knots[curve.Knots.Count - 1]);
                            var knots = knotList.ToArray();

                            UnsafeNativeMethods.addTrimKnots(knots, knots.Length);
                            UnsafeNativeMethods.addTrimDomain(curve.Domain.Min, curve.Domain.Max);

                            foreach (var controlPoint in curve.Points)
                            {
                                UnsafeNativeMethods.addTrimControlPoint(controlPoint.Location.X, controlPoint.Location.Y, controlPoint.Weight);
                            }
                        }
                    }

                    // endNURBSObject returns the native id of the surface just closed, and the
                    // instance opened next refers to it through setInstanceId.
                    int nurbsInstanceId = 0;
                    UnsafeNativeMethods.endNURBSObject(ref nurbsInstanceId);
                    UnsafeNativeMethods.beginNURBSInstance(Encoding.UTF8.GetBytes(objectName));
                    UnsafeNativeMethods.setInstanceId(nurbsInstanceId);

                    outputMaterial(getMaterial(obj, layer));

                    UnsafeNativeMethods.endNURBSInstance();

                    // Appends rather than replaces, so the list collects one id per converted
                    // face, in face order.
                    KeyShotPlugin.Instance.nurbsInstanceMap[obj.Id].Add(nurbsInstanceId);
                }
            }
        }

        /// <summary>
        /// Sends the object's render meshes as one triangle object, followed by one instance with
        /// the object's material, and caches the triangle object's id in instanceMap under the
        /// object's Id. The name falls back to the layer name. If no render mesh exists and none
        /// can be created, nothing is sent and nothing is cached.
        /// </summary>
        public static void outputObjectMeshes(RhinoObject obj, Layer layer, String instanceName)
        {
            string objectName = obj.Name;
            if (string.IsNullOrEmpty(objectName))
            {
                objectName = layer.Name;
            }
            var meshes = obj.GetMeshes(MeshType.Render);

            if (meshes.Length == 0 )
            {
                // Used only when the object has no render meshes. Meshing uses default parameters,
                // and false keeps the object's own custom meshing parameters in effect.
                int meshCount = obj.CreateMeshes(MeshType.Render, MeshingParameters.Default, false);
                if (meshCount > 0)
                {
                    meshes = obj.GetMeshes(MeshType.Render);
                }
            }

            if (meshes.Length > 0)
            {
                // One offset runs across all meshes because they share one triangle object. Meshes
                // with no faces are skipped and do not advance it.
                int meshOffset = 0;
                UnsafeNativeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(objectName));
                foreach (var mesh in meshes)
                {
                    if (mesh.Faces.Count == 0)
                        continue;
                    outputMesh(mesh, ref meshOffset);
                }
                int instanceId = 0;
                UnsafeNativeMethods.endTriangleObject(ref instanceId);
                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(instanceId);
                outputMaterial(getMaterial(obj, layer));
                UnsafeNativeMethods.endInstanceObject();

                // Cached for the rest of this pass; outputDocument clears the map at the end.
                KeyShotPlugin.Instance.instanceMap[obj.Id] = instanceId;
            }
        }

        /// <summary>
        /// Emits a brep both as a mesh instance and as per-face NURBS instances. When an earlier
        /// call in the same pass cached ids for it, only new instances with the current material
        /// are sent. This way a block definition placed several times is tessellated once per pass;
        /// otherwise the geometry is generated and cached.
        /// </summary>
        public static void outputBrepObject(BrepObject brepObject, Layer layer, string objectName)
        {
            if (KeyShotPlugin.Instance.instanceMap.ContainsKey(brepObject.Id))
            {
                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(KeyShotPlugin.Instance.instanceMap[brepObject.Id]);
                outputMaterial(getMaterial(brepObject, layer));
                UnsafeNativeMethods.endInstanceObject();
            }
            else
            {
                outputObjectMeshes(brepObject, layer, objectName);
            }


            if (KeyShotPlugin.Instance.nurbsInstanceMap.ContainsKey(brepObject.Id))
            {
                foreach (var instanceId in KeyShotPlugin.Instance.nurbsInstanceMap[brepObject.Id])
                {
                    UnsafeNativeMethods.beginNURBSInstance(Encoding.UTF8.GetBytes(objectName));
                    UnsafeNativeMethods.setInstanceId(instanceId);
                    outputMaterial(getMaterial(brepObject, layer));
                    UnsafeNativeMethods.endNURBSInstance();
                }
            }
            else
            {
                // The list is created before outputBrep because outputBrep appends to it by key. A
                // brep with no convertible faces keeps an empty list, so later calls in the pass
                // send no NURBS instances for it.
                KeyShotPlugin.Instance.nurbsInstanceMap[brepObject.Id] = new List<int>();
                outputBrep(brepObject.BrepGeometry, brepObject, layer, objectName);
            }
        }

        private static void outputExtrusion(ExtrusionObject extObj, Layer layer, string objectName)
        {
            // For quicker rendering we output the meshes for any extrusion objects, instead of just NURBS
            // If we have previously processed the mesh for this instance, we can simply use it again
            if (KeyShotPlugin.Instance.instanceMap.ContainsKey(extObj.Id))
            {
                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(KeyShotPlugin.Instance.instanceMap[extObj.Id]);
                outputMaterial(getMaterial(extObj, layer));
                UnsafeNativeMethods.endInstanceObject();
            }
            else
            {
                // We have not generated a mesh instance yet, so generate one now based off the extrusion object
                outputObjectMeshes(extObj, layer, objectName);
            }

            Extrusion ext = extObj.ExtrusionGeometry;

            // ToBrep is tried first, and TryConvertBrep only when that returns null and the
            // extrusion reports a brep form. If both yield nothing, only the mesh instance is
            // sent. The face id list is replaced on each call.
            Rhino.Geometry.Brep brep = ext.ToBrep();
            if (brep == null && ext.HasBrepForm) brep =  Rhino.Geometry.Brep.TryConvertBrep(ext);
            if (brep != null)
            {
                KeyShotPlugin.Instance.nurbsInstanceMap[extObj.Id] = new List<int>();
                outputBrep(brep, extObj, layer, objectName);
            }
        }

        /// <summary>
        /// Sends one visible object inside a group of its own and records its name, serial number
        /// and material in the layer's newObjectDatas. The object counts as updated when the layer
        /// was, when it is absent from the previous objectDatas, or when isUpdated reports a
        /// change. Only updated geometry is emitted; unchanged objects get a group with no content.
        /// LayerDatas must already hold the layer, which outputLayer guarantees.
        /// </summary>
        public static void outputObject(
            RhinoObject obj, 
            Layer layer, 
            bool layerUpdated, 
            string instanceName)

        {
            if (!obj.Visible)
            {
                return;
            }
            // The name falls back to the instance name, which is the block definition name when
            // recursing, and then to the layer name.
            string objectName = obj.Name;
            if (string.IsNullOrEmpty(objectName))
            {
                objectName = instanceName;
            }
            if (string.IsNullOrEmpty(objectName))
            {
                objectName = layer.Name;
            }
            // Appending the parenthesised, upper-cased object id keeps group names distinct for
            // objects that share a name, e.g. "Chair" followed by "(", the id in capitals, and
            // ")".
            string objGUID = string.Format("({0})", obj.Attributes.ObjectId);
            string objectGroupName = string.Format("{0}{1}", objectName, objGUID.ToUpper());

            var material = getMaterial(obj, layer);

            // Cache this Layers data -- check if anything has changed (material or name only)
            var updated = layerUpdated;

            LayerData theLayerData = KeyShotPlugin.Instance.LayerDatas[layer.Id];
            ObjectData objData = new ObjectData();
            objData.name = objectName;
            objData.serialNumber = obj.RuntimeSerialNumber;
            objData.material = material;
            // Every visited object is written to newObjectDatas before the comparison against
            // objectDatas below.
            theLayerData.newObjectDatas[obj.Id] = objData;
            if (!theLayerData.objectDatas.ContainsKey(obj.Id))
            {
                updated = true;
            }
            else
            {
                ObjectData prevData = theLayerData.objectDatas[obj.Id];
                if (prevData.isUpdated(objData))
                {
                    updated = true;
                }
            }

            switch (obj.ObjectType)
            {
                // A block instance becomes a group named after its definition. Each definition
                // object is sent recursively with this layer, then the instance transform is sent
                // before the group closes. A definition used by several instances reuses the
                // cached mesh and NURBS ids within the pass.
                case ObjectType.InstanceReference:
                    InstanceObject iObj = obj as InstanceObject;

                    if (iObj != null)
                    {
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(iObj.InstanceDefinition.Name));

                        for (int i = 0, ic = iObj.InstanceDefinition.ObjectCount; i < ic; i++)
                        {
                            // The layer's flag is passed, not this object's, so each child object
                            // is change-checked against its own record.
                            KeyShotExport.outputObject(iObj.InstanceDefinition.Object(i), layer, layerUpdated, iObj.InstanceDefinition.Name);
                        }
                        // false requests column-dominant rather than row-dominant order.
                        float[] t = iObj.InstanceXform.ToFloatArray(false);

                        UnsafeNativeMethods.transform(t);
                        UnsafeNativeMethods.endGroup();
                    }

                    break;
                case ObjectType.Brep:
                    BrepObject brepObject = obj as BrepObject;
                    if (brepObject != null)
                    {
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objectGroupName));
                        // The flags differ only by whether the remove-unused flag is included for
                        // updated objects.
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));
                        if (updated)
                        {
                            KeyShotExport.outputBrepObject(brepObject, layer, objectName);
                        }
                        UnsafeNativeMethods.endGroup();
                    }
                    break;
                case ObjectType.Extrusion:
                    ExtrusionObject extObj = obj as ExtrusionObject;
                    if (extObj != null)
                    {
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objectGroupName));
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));
                        if (updated)
                        {
                            KeyShotExport.outputExtrusion(extObj, layer, objectName);
                        }
                        UnsafeNativeMethods.endGroup();
                    }
                    break;
                case ObjectType.Mesh:
                    MeshObject meshObject = obj as MeshObject;
                    if (meshObject != null)
                    {
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objectGroupName));
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));

                        if (updated)
                        {
                            // Reuses a triangle object cached earlier in this pass. Otherwise the
                            // mesh geometry itself is sent as a single mesh with offset 0, without
                            // render meshing.
                            if (KeyShotPlugin.Instance.instanceMap.ContainsKey(meshObject.Id))
                            {
                                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                                UnsafeNativeMethods.setInstanceId(KeyShotPlugin.Instance.instanceMap[meshObject.Id]);
                                outputMaterial(material);
                                UnsafeNativeMethods.endInstanceObject();
                            }
                            else
                            {
                                UnsafeNativeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(objectName));
                                int meshOffset = 0;
                                outputMesh(meshObject.MeshGeometry, ref meshOffset);
                                int tmesh = 0;
                                // tmesh receives the new triangle object's id, which the instance
                                // then references and instanceMap caches.
                                UnsafeNativeMethods.endTriangleObject(ref tmesh);
                                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                                UnsafeNativeMethods.setInstanceId(tmesh);
                                outputMaterial(material);
                                UnsafeNativeMethods.endInstanceObject();
                                KeyShotPlugin.Instance.instanceMap[meshObject.Id] = tmesh;
                            }
                        }
                        UnsafeNativeMethods.endGroup();
                    }
                    break;
                case ObjectType.SubD:
                    SubDObject subdObject = obj as SubDObject;
                    if (subdObject != null)
                    {
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(objectGroupName));
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));
                        if (updated)
                        {
                            // SubD objects are sent only through their render meshes, with no
                            // NURBS output.
                            if (KeyShotPlugin.Instance.instanceMap.ContainsKey(subdObject.Id))
                            {
                                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                                UnsafeNativeMethods.setInstanceId(KeyShotPlugin.Instance.instanceMap[subdObject.Id]);
                                outputMaterial(material);
                                UnsafeNativeMethods.endInstanceObject();
                            }
                            else
                            {
                                KeyShotExport.outputObjectMeshes(subdObject, layer, objectName);
                            }
                        }
                       UnsafeNativeMethods.endGroup();
                    }
                    break;
            }
        }

        /// <summary>
        /// Every object group gets the replace and simulate-continuous-allocation flags;
        /// remove-unused is added only when updated is true.
        /// </summary>
        private static GroupFlags GetObjectGroupFlags(bool updated)
        {
            var flags = GroupFlags.luxGROUP_REPLACE_OBJECTS | GroupFlags.luxGROUP_SIMULATE_CONTINUOUS_ALLOCATIONS;
            if (updated) {
                flags |= GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS;
            }
            return flags;
        }

        /// <summary>
        /// Emits a visible layer as a group named after it, holding its objects and then its child
        /// layers, recursively. The layer counts as updated when its parent did, when it is new to
        /// LayerDatas, when its parent id or name changed, or when it was hidden before and is
        /// visible now. That flag goes to every object and child, so a change in a parent forces
        /// all descendants to be resent. The new* values are staged before objects are sent, and
        /// update() runs after the children.
        /// </summary>
        public static void outputLayer(Layer layer, bool parentUpdated)
        {
            // Deleted or hidden layers send nothing and skip their objects and sublayers entirely.
            if (layer.IsDeleted || !layer.IsVisible)
            {
                // A hidden layer is recorded as hidden, so showing it again resends it.
                if (KeyShotPlugin.Instance.LayerDatas.ContainsKey(layer.Id))
                {
                    KeyShotPlugin.Instance.LayerDatas[layer.Id].visibility = layer.IsVisible;
                }
                return;
            }

            // Cache this Layers data -- check if anything has changed (name, hierarchy, visibility)
            bool updated = parentUpdated;
            if (!KeyShotPlugin.Instance.LayerDatas.ContainsKey(layer.Id))
            {
                // The entry is added before any object is sent, because outputObject reads
                // LayerDatas[layer.Id].
                LayerData data = new LayerData();
                KeyShotPlugin.Instance.LayerDatas[layer.Id] = data;
                updated = true;

                data.newParentId = layer.ParentLayerId;
                data.newVisibility = layer.IsVisible;
                data.newName = layer.Name;
            }
            else
            {
                LayerData prevData =  KeyShotPlugin.Instance.LayerDatas[layer.Id];

                if (prevData.parentId != layer.ParentLayerId)
                {
                    updated = true;
                }
                // Only a change from hidden to visible sets updated; hidden layers have already
                // returned above.
                if (!prevData.visibility && prevData.visibility != layer.IsVisible)
                {
                    updated = true;
                }
                if (prevData.name != layer.Name)
                {
                    updated = true;
                }

                prevData.newParentId = layer.ParentLayerId;
                prevData.newVisibility = layer.IsVisible;
                prevData.newName = layer.Name;
            }

            if (layer.IsVisible)
            {
                UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(layer.Name));
                // Layer groups use update-or-add flags, unlike object groups, whose flags come
                // from GetObjectGroupFlags.
                UnsafeNativeMethods.setFlags((int)(GroupFlags.luxGROUP_UPDATE_OR_ADD_OBJECTS | GroupFlags.luxGROUP_SIMULATE_CONTINUOUS_ALLOCATIONS));

                // FindByLayer gives this layer's objects; objects on sublayers are reached through
                // the recursion below.
                RhinoObject[] layerObjects = Rhino.RhinoDoc.ActiveDoc.Objects.FindByLayer(layer);

                foreach (var rhinoObj in layerObjects)
                {
                    outputObject(rhinoObj, layer, updated, "");
                }

                var childLayers = layer.GetChildren();
                if (childLayers != null)        
                {
                    foreach (var childLayer in layer.GetChildren())
                    {
                        outputLayer(childLayer, updated);
                    }
                }
                UnsafeNativeMethods.endGroup();
            }
            // Update the layer data cache with current state

            KeyShotPlugin.Instance.LayerDatas[layer.Id].update();
            
        }

        /// <summary>
        /// Sends one camera per view, named after its active viewport, with location, direction, up
        /// vector, projection and field of view. The angle is twice the arctangent, in degrees, of
        /// 12 over the 35 mm lens length, scaled by the aspect ratio unless the frame is taller
        /// than wide. A 50 mm lens at aspect 1.5 gives atan(0.36), about 19.8, so 39.6; at aspect
        /// 0.8 it gives atan(0.24), about 13.5, so 27.0.
        /// </summary>
        public static void outputViews(ViewTable views)
        {
            foreach (var view in views)
            {
                var viewport = view.ActiveViewport;

                // Names already sent in this pass are skipped, so views sharing a viewport name
                // produce one camera.
                if (cameraNames.Contains(viewport.Name))
                {
                    continue;
                }
                cameraNames.Add(viewport.Name);

                var loc = viewport.CameraLocation;
                var dir = viewport.CameraDirection;
                var up = viewport.CameraUp;
                double angle = 0.0;
                var aspectRatio = viewport.FrustumAspect;
                if (aspectRatio < 1.0)
                {
                    angle = Math.Atan(12.0 / viewport.Camera35mmLensLength) / 3.1415927 * 360.0;
                }
                else
                {
                    angle = Math.Atan(aspectRatio * 12.0 / viewport.Camera35mmLensLength) / 3.1415927 * 360.0;
                }

                UnsafeNativeMethods.beginCamera(Encoding.UTF8.GetBytes(viewport.Name));

                UnsafeNativeMethods.setLocation(loc.X, loc.Y, loc.Z);
                UnsafeNativeMethods.setDirection(dir.X, dir.Y, dir.Z);
                UnsafeNativeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeNativeMethods.setProjection(viewport.IsParallelProjection);
                UnsafeNativeMethods.setFov(angle);

                UnsafeNativeMethods.endCamera();
            }
        }

        /// <summary>
        /// Produces the same camera output as outputViews, but named after the saved view. Because
        /// it runs after outputViews, a name already used by a viewport is skipped.
        /// </summary>
        public static void outputNamedViews(NamedViewTable namedViews)
        {
            foreach (var view in namedViews)
            {
                var viewport = view.Viewport;

                if (cameraNames.Contains(view.Name))
                {
                    continue;
                }
                cameraNames.Add(view.Name);

                var loc = viewport.CameraLocation;
                var dir = viewport.CameraDirection;
                var up = viewport.CameraUp;
                double angle = 0.0;
                var aspectRatio = viewport.FrustumAspect;
                if (aspectRatio < 1.0)
                {
                    angle = Math.Atan(12.0 / viewport.Camera35mmLensLength) / 3.1415927 * 360.0;
                }
                else
                {
                    angle = Math.Atan(aspectRatio * 12.0 / viewport.Camera35mmLensLength) / 3.1415927 * 360.0;
                }

                UnsafeNativeMethods.beginCamera(Encoding.UTF8.GetBytes(view.Name));

                UnsafeNativeMethods.setLocation(loc.X, loc.Y, loc.Z);
                UnsafeNativeMethods.setDirection(dir.X, dir.Y, dir.Z);
                UnsafeNativeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeNativeMethods.setProjection(viewport.IsParallelProjection);
                UnsafeNativeMethods.setFov(angle);

                UnsafeNativeMethods.endCamera();
            }
        }

        /// <summary>
        /// Entry point for one export pass. Cameras go first, then one document group with
        /// update-or-add flags that holds every root layer and, through recursion, all sublayers
        /// and their objects.
        /// </summary>
        public static void outputDocument(RhinoDoc doc)
        {
            String docName = "Untitled.3dm";
            if (!string.IsNullOrEmpty(doc.Name))
            {
                docName = doc.Name;
            }
            // Drops the last four characters, e.g. "House.3dm" becomes "House" and the default
            // "Untitled.3dm" becomes "Untitled".
            if (docName.EndsWith("3dm"))
            {
                docName = docName.Remove(docName.Length - 4);
            }

            KeyShotExport.outputViews(doc.Views);
            KeyShotExport.outputNamedViews(doc.NamedViews);

            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(docName));
            UnsafeNativeMethods.setFlags((int)GroupFlags.luxGROUP_UPDATE_OR_ADD_OBJECTS);

            List<Layer> roots = new List<Layer>();
            foreach (Layer layer in doc.Layers)
            {
                // Root layers have an empty parent id; child layers are reached through
                // outputLayer's recursion.
                if (layer.ParentLayerId == Guid.Empty)
                {
                    roots.Add(layer);
                }
            }

            foreach (Layer rootLayer in roots)
            {
                // false means that, at the top level, only a layer's own changes mark it updated.
                KeyShotExport.outputLayer(rootLayer, false);
            }

            UnsafeNativeMethods.endGroup();

            // Clearing these limits reuse of camera names and mesh and NURBS ids to this pass.
            // LayerDatas is not cleared, so the next pass still has this pass's layer and object
            // records for change detection.
            cameraNames.Clear();
            KeyShotPlugin.Instance.instanceMap.Clear();
            KeyShotPlugin.Instance.nurbsInstanceMap.Clear();
        }
    }
}
