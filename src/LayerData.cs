using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace KeyShot
{
    /// <summary>
    /// One layer as the last send saw it, and, in the new fields, as this send sees it. update()
    /// commits this send's values, so the next send compares against them.
    /// </summary>
    class LayerData
    {
        public Guid parentId;
        public bool visibility;
        public string name;
        public Dictionary<Guid, ObjectData> objectDatas = new Dictionary<Guid, ObjectData>();

        public Guid newParentId;
        public bool newVisibility;
        public string newName;
        public Dictionary<Guid, ObjectData> newObjectDatas = new Dictionary<Guid, ObjectData>();

        public void update()
        {
            parentId = newParentId;
            visibility = newVisibility;
            name = newName;
            // Only the objects staged in this send are kept, so one that has left the layer is
            // forgotten.
            objectDatas = newObjectDatas;
            newObjectDatas = new Dictionary<Guid, ObjectData>();
        }
    }

    /// <summary>What was sent of one object.</summary>
    class ObjectData
    {
        public string name;
        public uint serialNumber;
        public Material material;

        /// <summary>
        /// True when the name, the serial number or the material differs. Materials are compared
        /// by value, because each send builds new ones.
        /// </summary>
        public bool isUpdated(ObjectData other)
        {
            return name != other.name
                || serialNumber != other.serialNumber
                || material.Id != other.material.Id
                || material.Name != other.material.Name
                || material.DiffuseColor != other.material.DiffuseColor;
        }
    }
}
