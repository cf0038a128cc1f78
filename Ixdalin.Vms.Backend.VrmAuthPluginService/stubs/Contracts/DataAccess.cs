// Stand-in for the maker's contracts assembly (namespace .DataAccess), written from its callers in src/.
namespace Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    using Ixdalin.Vms.Shared.WebServices.Contracts.Shared;

    /// <summary>
    /// Paged reads follow a First/Next pattern. The First call returns the first chunk and a token,
    /// and the caller passes that token to the matching Next call until IsOperationFinished is
    /// true.
    /// </summary>
    [ServiceContract]
    public interface IDataAccessService : IVersion
    {
        /// <summary>
        /// entityTypes holds EntityTypeAll values as ints. In DataAccessService a chunkSize of zero
        /// or less, or one not below the configured maximum, becomes that maximum.
        /// </summary>
        [OperationContract]
        EntitiesResult GetAllEntitiesFirst(int[] entityTypes, int chunkSize);

        [OperationContract]
        EntitiesResult GetEntitiesNext(OperationToken operationToken);

        /// <summary>
        /// DataAccessService ignores the group ids. It returns the logged-in user's group
        /// directives as one element, or an empty array when the group has none.
        /// </summary>
        [OperationContract]
        ClientDirectives[] GetClientDirectives(Guid[] userGroupIds);

        /// <summary>
        /// Starts a paged read of per-camera directive denials, with the first chunk wrapped in
        /// FirstDirectiveDenialResults.
        /// </summary>
        [OperationContract]
        FirstDirectiveDenialResults GetDirectiveDenialsFirst(int chunkSize);

        [OperationContract]
        DirectiveDenialResults GetDirectiveDenialsNext(OperationToken operationToken);

        /// <summary>
        /// Unpaged lookup. DataAccessService keeps only the ids that are cameras and returns at
        /// most one result, which covers all of them.
        /// </summary>
        [OperationContract]
        DirectiveDenialResults[] GetDirectiveDenialsByEntityIds(Guid[] entityIds);

        [OperationContract]
        AuthenticationGroupEntity GetLoggedInUsersGroup();

        /// <summary>
        /// DataAccessService ignores rootEntityId and depth and pages through the whole configured
        /// tree.
        /// </summary>
        [OperationContract]
        LogicalTreeResult GetLogicalTreeFirst(Guid rootEntityId, int depth, int chunkSize);

        [OperationContract]
        LogicalTreeResult GetLogicalTreeNext(LogicalTreeOperationToken operationToken);
    }

    /// <summary>
    /// These codes travel as int in entityTypes, Entity.EntityType, LogicalTreeItem.EntityType and
    /// DirectiveDenialResults.EntityType.
    /// </summary>
    public enum EntityTypeAll
    {
        Vrm = 1,
        Encoder = 2,
        Camera = 3
    }

    public enum EncoderFamily
    {
        Encoder = 0,
        VideoStreamGateway = 1
    }

    /// <summary>
    /// DataAccessService keys its pending queues by Id and drops the entry once the last chunk is
    /// read, so a token cannot be used again after IsOperationFinished is true.
    /// </summary>
    [DataContract]
    public class OperationToken
    {
        [DataMember]
        public Guid Id { get; set; }
    }

    /// <summary>
    /// A separate type, so GetLogicalTreeNext accepts only tokens typed for the logical tree; it
    /// adds no members.
    /// </summary>
    [DataContract]
    public class LogicalTreeOperationToken : OperationToken
    {
    }

    /// <summary>
    /// The KnownType attributes let the data contract serializer send Camera and Encoder where an
    /// Entity is declared, as in EntitiesResult.Entities.
    /// </summary>
    [DataContract]
    [KnownType(typeof(Camera))]
    [KnownType(typeof(Encoder))]
    public class Entity
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public int EntityType { get; set; }

        [DataMember]
        public Guid ParentId { get; set; }
    }

    [DataContract]
    public class Camera : Entity
    {
        [DataMember]
        public int LogicalCameraNumber { get; set; }

        [DataMember]
        public string RemoteConnectionString { get; set; }

        [DataMember]
        public int VideoInputNumber { get; set; }
    }

    [DataContract]
    public class Encoder : Entity
    {
        [DataMember]
        public EncoderFamily EncoderFamily { get; set; }

        [DataMember]
        public string RemoteConnectionUri { get; set; }

        [DataMember]
        public Dictionary<int, Guid> VsgCameraMapping { get; set; }
    }

    [DataContract]
    public class AuthenticationGroupEntity
    {
        [DataMember]
        public bool IsAdminGroup { get; set; }
    }

    [DataContract]
    public class EntitiesResult
    {
        [DataMember]
        public Entity[] Entities { get; set; }

        /// <summary>
        /// True once no items remain; until then the caller must call GetEntitiesNext with
        /// OperationToken to get the rest.
        /// </summary>
        [DataMember]
        public bool IsOperationFinished { get; set; }

        [DataMember]
        public OperationToken OperationToken { get; set; }
    }

    [DataContract]
    public class LogicalTreeItem
    {
        [DataMember]
        public int EntityType { get; set; }

        [DataMember]
        public Guid IdOfAssociatedEntity { get; set; }
    }

    [DataContract]
    public class LogicalTreeResult
    {
        [DataMember]
        public LogicalTreeItem[] Items { get; set; }

        [DataMember]
        public bool IsOperationFinished { get; set; }

        [DataMember]
        public LogicalTreeOperationToken OperationToken { get; set; }
    }

    [DataContract]
    public class DenialBytes
    {
        /// <summary>
        /// DataAccessService puts one byte here per directive: DenialBytesMask.Denied (1) or
        /// Allowed (0).
        /// </summary>
        [DataMember]
        public byte[] DenialMask { get; set; }
    }

    [DataContract]
    public class EntityDirectiveDenials
    {
        [DataMember]
        public Guid EntityId { get; set; }

        /// <summary>
        /// In DataAccessService entry i belongs to Directives[i], since both are built from the
        /// Directive values in enum order.
        /// </summary>
        [DataMember]
        public DenialBytes[] Denials { get; set; }
    }

    [DataContract]
    public class DirectiveDenialResults
    {
        /// <summary>
        /// Directive values as ints, giving the column order of every entity's Denials array.
        /// </summary>
        [DataMember]
        public int[] Directives { get; set; }

        [DataMember]
        public bool IsOperationFinished { get; set; }

        [DataMember]
        public OperationToken OperationToken { get; set; }

        /// <summary>
        /// DataAccessService always sets the Camera code here, since it only reports cameras.
        /// </summary>
        [DataMember]
        public int EntityType { get; set; }

        [DataMember]
        public EntityDirectiveDenials[] DenialsPerEntity { get; set; }
    }

    [DataContract]
    public class FirstDirectiveDenialResults
    {
        [DataMember]
        public DirectiveDenialResults DenialResults { get; set; }
    }

    /// <summary>
    /// DataAccessService loads one instance per group from its JSON file. A group without one gets
    /// an empty array from GetClientDirectives.
    /// </summary>
    [DataContract]
    public class ClientDirectives
    {
        [DataMember] public bool AccessVrmMonitor { get; set; }
        [DataMember] public int AlarmAudioRepeatTime { get; set; }
        [DataMember] public bool AlarmDisplay { get; set; }
        [DataMember] public bool AlarmModeLifo { get; set; }
        [DataMember] public int AlarmPlaybackRewindTime { get; set; }
        [DataMember] public bool AlarmProcessing { get; set; }
        [DataMember] public bool Allegiant { get; set; }
        [DataMember] public bool AudioIntercom { get; set; }
        [DataMember] public bool CloseOperatorClient { get; set; }
        [DataMember] public bool DeleteVideo { get; set; }
        [DataMember] public bool ExportVideo { get; set; }
        [DataMember] public bool FlexibleCameos { get; set; }
        [DataMember] public int InactivityLogoffTime { get; set; }
        [DataMember] public bool InterruptScreenSaver { get; set; }
        [DataMember] public bool Live { get; set; }
        [DataMember] public int LiveAlarmPriority { get; set; }
        [DataMember] public bool LogbookAccess { get; set; }
        [DataMember] public bool LogbookExport { get; set; }
        [DataMember] public bool LogbookImportAndSearch { get; set; }
        [DataMember] public bool ManualAlarmRecording { get; set; }
        [DataMember] public bool MaximizeOperatorClient { get; set; }
        [DataMember] public int MaxPlaybackRewindTime { get; set; }
        [DataMember] public bool OperatorChat { get; set; }
        [DataMember] public bool Playback { get; set; }
        [DataMember] public int PlaybackAlarmPriority { get; set; }
        [DataMember] public bool PrintSaveVideo { get; set; }
        [DataMember] public bool ProtectVideo { get; set; }
        [DataMember] public bool PtzControlOfCameras { get; set; }
        [DataMember] public bool RestrictVideo { get; set; }
        [DataMember] public bool SelectReferenceImageArea { get; set; }
        [DataMember] public bool SetReferenceImage { get; set; }
        [DataMember] public bool UnprotectVideo { get; set; }
        [DataMember] public bool UnrestrictVideo { get; set; }
        [DataMember] public bool UserEvents { get; set; }
        [DataMember] public bool VideoAccess { get; set; }
    }
}
