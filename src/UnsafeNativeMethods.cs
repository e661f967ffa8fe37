/*
 * Declares the bit flags that set how a group treats what it held before, and the platform-invoke
 * entry points into the native RenderingBridge library. A scene is passed as begin and end calls,
 * with setters and add calls in between. No signature carries a handle, so each setter acts on
 * whatever the native side has open from the preceding begin call, and calls must come in that
 * order. The library is loaded on the first call into it; if it cannot be found, that call throws
 * DllNotFoundException.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyShotCommand
{
    /// <summary>How a group treats what it held before; each flag is its own bit.</summary>
    [Flags]
    enum GroupFlags
    {
        /// <summary>
        /// The flags combine with the | operator: UPDATE_OR_ADD_OBJECTS with REMOVE_UNUSED_OBJECTS
        /// gives 1 | 4 = 5, which setFlags receives as a plain int after a cast.
        /// </summary>
        luxGROUP_UPDATE_OR_ADD_OBJECTS = 1,
        luxGROUP_REPLACE_OBJECTS = 2,
        luxGROUP_REMOVE_UNUSED_OBJECTS = 4,
        luxGROUP_SIMULATE_CONTINUOUS_ALLOCATIONS = 8,
    }

    /// <summary>
    /// The renderer's native bridge. Names are UTF-8 bytes, arrays come with their length, and the
    /// end of a triangle or NURBS object hands back the new object's id.
    /// </summary>
    static class UnsafeNativeMethods
    {
        /// <summary>
        /// DllImport needs a constant library name; when resolving it, the runtime tries the
        /// platform's usual file prefix and extension, so this one name serves each platform's
        /// file.
        /// </summary>
        private const string Bridge = "RenderingBridge";

        /// <summary>
        /// Name arrays carry no length, unlike the data arrays below, so the native side has to
        /// find their end by itself; a byte[] is passed as a pointer to its first element.
        /// </summary>
        [DllImport(Bridge)] public static extern void beginGroup(byte[] name);
        [DllImport(Bridge)] public static extern void setFlags(int flags);
        /// <summary>
        /// Takes 16 floats with no count; Transform.ToFloatArray gives exactly 16, in rows or in
        /// columns as its argument picks.
        /// </summary>
        [DllImport(Bridge)] public static extern void transform(float[] matrix16);
        [DllImport(Bridge)] public static extern void endGroup();

        [DllImport(Bridge)] public static extern void beginCamera(byte[] name);
        [DllImport(Bridge)] public static extern void setLocation(double x, double y, double z);
        [DllImport(Bridge)] public static extern void setDirection(double x, double y, double z);
        [DllImport(Bridge)] public static extern void setUp(double x, double y, double z);
        /// <summary>
        /// With default marshaling the bool crosses as a 4-byte Win32 BOOL, nonzero for true.
        /// </summary>
        [DllImport(Bridge)] public static extern void setProjection(bool parallel);
        [DllImport(Bridge)] public static extern void setFov(double degrees);
        [DllImport(Bridge)] public static extern void endCamera();

        [DllImport(Bridge)] public static extern void setMaterialName(byte[] name);
        [DllImport(Bridge)] public static extern void setMaterialType(int type);
        [DllImport(Bridge)] public static extern void setDiffuse(float r, float g, float b);
        [DllImport(Bridge)] public static extern void setSpecular(float specular);
        [DllImport(Bridge)] public static extern void setRoughness(float roughness);
        [DllImport(Bridge)] public static extern void setMetallic(float metallic);
        [DllImport(Bridge)] public static extern void setIOR(float ior);
        [DllImport(Bridge)] public static extern void setDiffuseTexture(byte[] fileName);
        [DllImport(Bridge)] public static extern void setDiffuseTextureScale(float u, float v);
        [DllImport(Bridge)] public static extern void setBumpTexture(byte[] fileName);
        [DllImport(Bridge)] public static extern void setBumpTextureScale(float u, float v);
        [DllImport(Bridge)] public static extern void setOpacityTexture(byte[] fileName);
        [DllImport(Bridge)] public static extern void setOpacityTextureScale(float u, float v);

        [DllImport(Bridge)] public static extern void beginTriangleObject(byte[] name);
        /// <summary>
        /// Each array goes as a bare pointer, so count is the only bound the native side gets; a
        /// count larger than the array lets it read past the end.
        /// </summary>
        [DllImport(Bridge)] public static extern void addVertices(float[] vertices, int count);
        [DllImport(Bridge)] public static extern void addIndices(int[] indices, int count);
        [DllImport(Bridge)] public static extern void addNormals(float[] normals, int count);
        [DllImport(Bridge)] public static extern void addUvs(float[] uvs, int count);
        [DllImport(Bridge)] public static extern void endTriangleObject(ref int id);
        [DllImport(Bridge)] public static extern void beginInstanceObject(byte[] name);
        [DllImport(Bridge)] public static extern void setInstanceId(int id);
        [DllImport(Bridge)] public static extern void endInstanceObject();

        [DllImport(Bridge)] public static extern void beginNURBSObject(byte[] name);
        [DllImport(Bridge)] public static extern void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int orderU, int orderV);
        [DllImport(Bridge)] public static extern void addSurfaceKnots(double[] knotsU, int countU, double[] knotsV, int countV);
        /// <summary>
        /// One call per control point, with its weight passed apart from x, y and z.
        /// </summary>
        [DllImport(Bridge)] public static extern void addSurfaceControlPoint(double x, double y, double z, double weight);
        [DllImport(Bridge)] public static extern void addTrimCount(int count);
        /// <summary>
        /// Takes an int rather than a bool, so the caller passes the flag as an int itself.
        /// </summary>
        [DllImport(Bridge)] public static extern void addTrimInside(int inside);
        [DllImport(Bridge)] public static extern void addTrimOrder(int order);
        [DllImport(Bridge)] public static extern void addTrimKnots(double[] knots, int count);
        [DllImport(Bridge)] public static extern void addTrimDomain(double min, double max);
        [DllImport(Bridge)] public static extern void addTrimControlPoint(double x, double y, double weight);
        [DllImport(Bridge)] public static extern void endNURBSObject(ref int id);
        [DllImport(Bridge)] public static extern void beginNURBSInstance(byte[] name);
        [DllImport(Bridge)] public static extern void endNURBSInstance();
    }
}
