/* Stand-in for the renderer's native bridge: not the renderer, a small library that prints every
   call it receives as one line, flushed: the function's name, then its arguments, names in double
   quotes, numbers as numbers, arrays as their values in brackets. The end of a triangle or NURBS
   object hands back a new id (1, 2, 3, ...) and prints it. bridgeOutput, its own call, sends the
   lines to a new file instead of standard output (a null path goes back to standard output) and
   starts the ids at 1 again. */
#include <stdio.h>

static FILE *file;
static int lastId;

static FILE *out(void) { return file ? file : stdout; }
static void done(void) { fputc('\n', out()); fflush(out()); }

static void doubles(const double *values, int count)
{
    fputs(" [", out());
    for (int i = 0; i < count; i++) fprintf(out(), i ? " %g" : "%g", values[i]);
    fputc(']', out());
}

static void floats(const float *values, int count)
{
    fputs(" [", out());
    for (int i = 0; i < count; i++) fprintf(out(), i ? " %g" : "%g", values[i]);
    fputc(']', out());
}

static void ints(const int *values, int count)
{
    fputs(" [", out());
    for (int i = 0; i < count; i++) fprintf(out(), i ? " %d" : "%d", values[i]);
    fputc(']', out());
}

void bridgeOutput(const char *path)
{
    if (file) fclose(file);
    file = path ? fopen(path, "w") : NULL;
    lastId = 0;
}

#define NAME(f) void f(const char *name) { fprintf(out(), #f " \"%s\"", name); done(); }
#define NONE(f) void f(void) { fputs(#f, out()); done(); }
#define INT(f) void f(int a) { fprintf(out(), #f " %d", a); done(); }
#define FLOAT(f) void f(float a) { fprintf(out(), #f " %g", a); done(); }
#define FLOAT2(f) void f(float a, float b) { fprintf(out(), #f " %g %g", a, b); done(); }
#define DOUBLE3(f) void f(double a, double b, double c) { fprintf(out(), #f " %g %g %g", a, b, c); done(); }
#define ARRAY(f, type, print) void f(const type *values, int count) { fputs(#f, out()); print(values, count); done(); }
#define NEWID(f) void f(int *id) { *id = ++lastId; fprintf(out(), #f " %d", *id); done(); }

NAME(beginGroup) INT(setFlags) NONE(endGroup)
void transform(const float *matrix) { fputs("transform", out()); floats(matrix, 16); done(); }

NAME(beginCamera) DOUBLE3(setLocation) DOUBLE3(setDirection) DOUBLE3(setUp) INT(setProjection) NONE(endCamera)
void setFov(double degrees) { fprintf(out(), "setFov %g", degrees); done(); }

NAME(setMaterialName) INT(setMaterialType)
void setDiffuse(float r, float g, float b) { fprintf(out(), "setDiffuse %g %g %g", r, g, b); done(); }
FLOAT(setSpecular) FLOAT(setRoughness) FLOAT(setMetallic) FLOAT(setIOR)
NAME(setDiffuseTexture) FLOAT2(setDiffuseTextureScale)
NAME(setBumpTexture) FLOAT2(setBumpTextureScale)
NAME(setOpacityTexture) FLOAT2(setOpacityTextureScale)

NAME(beginTriangleObject) ARRAY(addVertices, float, floats) ARRAY(addIndices, int, ints)
ARRAY(addNormals, float, floats) ARRAY(addUvs, float, floats) NEWID(endTriangleObject)
NAME(beginInstanceObject) INT(setInstanceId) NONE(endInstanceObject)

NAME(beginNURBSObject)
void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int orderU, int orderV)
{
    fprintf(out(), "setNURBSParams %g %g %g %g %d %d", uMin, uMax, vMin, vMax, orderU, orderV);
    done();
}
void addSurfaceKnots(const double *knotsU, int countU, const double *knotsV, int countV)
{
    fputs("addSurfaceKnots", out());
    doubles(knotsU, countU);
    doubles(knotsV, countV);
    done();
}
void addSurfaceControlPoint(double x, double y, double z, double weight)
{
    fprintf(out(), "addSurfaceControlPoint %g %g %g %g", x, y, z, weight);
    done();
}
INT(addTrimCount) INT(addTrimInside) INT(addTrimOrder) ARRAY(addTrimKnots, double, doubles)
void addTrimDomain(double min, double max) { fprintf(out(), "addTrimDomain %g %g", min, max); done(); }
DOUBLE3(addTrimControlPoint)
NEWID(endNURBSObject) NAME(beginNURBSInstance) NONE(endNURBSInstance)
