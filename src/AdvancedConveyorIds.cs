using Mafi.Core.Entities.Static;

namespace CustomPipes
{
    /// <summary>
    /// Unique IDs for advanced conveyor belt tiers.
    /// </summary>
    public static class AdvancedConveyorIds
    {
        /// <summary>
        /// Transport entity IDs for advanced conveyor tiers.
        /// </summary>
        public static class Transports
        {
            /// <summary>Tier 4 平板传送带</summary>
            public static readonly StaticEntityProto.ID FlatConveyorT4 = new StaticEntityProto.ID("FlatConveyorT4");
            
            /// <summary>Tier 5 平板传送带</summary>
            public static readonly StaticEntityProto.ID FlatConveyorT5 = new StaticEntityProto.ID("FlatConveyorT5");
            
            /// <summary>Tier 6 平板传送带（预留）</summary>
            public static readonly StaticEntityProto.ID FlatConveyorT6 = new StaticEntityProto.ID("FlatConveyorT6");
            
            /// <summary>Tier 4 散料传送带</summary>
            public static readonly StaticEntityProto.ID LooseMaterialConveyorT4 = new StaticEntityProto.ID("LooseMaterialConveyorT4");
            
            /// <summary>Tier 5 散料传送带</summary>
            public static readonly StaticEntityProto.ID LooseMaterialConveyorT5 = new StaticEntityProto.ID("LooseMaterialConveyorT5");
            
            /// <summary>Tier 6 散料传送带（预留）</summary>
            public static readonly StaticEntityProto.ID LooseMaterialConveyorT6 = new StaticEntityProto.ID("LooseMaterialConveyorT6");
        }
    }
}
