using System;
using System.Collections.Generic;

namespace KeyShot
{
    /// <summary>
    /// The plug-in, created once by the host. Its caches live as long as it does, so a later send
    /// of the document resends only what changed.
    /// </summary>
    public class KeyShotPlugin : Rhino.PlugIns.PlugIn
    {
        public KeyShotPlugin()
        {
            Instance = this;
        }

        public static KeyShotPlugin Instance { get; private set; }

        /// <summary>Triangle object id by object id, for the current send.</summary>
        internal Dictionary<Guid, int> instanceMap = new Dictionary<Guid, int>();
        /// <summary>NURBS object ids by object id, for the current send.</summary>
        internal Dictionary<Guid, List<int>> nurbsInstanceMap = new Dictionary<Guid, List<int>>();
        /// <summary>What the last send saw of each layer and its objects.</summary>
        internal Dictionary<Guid, LayerData> LayerDatas = new Dictionary<Guid, LayerData>();
    }
}
