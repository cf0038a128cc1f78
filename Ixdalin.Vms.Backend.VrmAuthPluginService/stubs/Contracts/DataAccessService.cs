// Stand-in for the management server's DataAccessService (see the README): it answers in process,
// for one logged-in user, from the plain data file DataAccessService.json.
namespace Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    using Ixdalin.Vms.Shared.WebServices.Contracts.Shared;

    /// <summary>
    /// Answers the data access contract from a JSON file. The constructor loads the file once and
    /// fixes the user's group, which every permission call then reads. Each paged First call builds
    /// all its items up front and queues them under a new token; the Next calls hand them out chunk
    /// by chunk through the operations map.
    /// </summary>
    public class DataAccessService : IDataAccessService
    {
        private readonly Data data;

        private readonly GroupData group;

        /// <summary>
        /// Pending paged reads by token: Key is the chunk size, Value holds the items still to
        /// send. An entry is removed when its last chunk goes out, so an operation that is never
        /// read to the end stays in the map.
        /// </summary>
        private readonly Dictionary<Guid, KeyValuePair<int, Queue<object>>> operations = new Dictionary<Guid, KeyValuePair<int, Queue<object>>>();

        public DataAccessService(string dataFilePath, string userName)
        {
            var options = new JsonSerializerOptions();
            // Lets the file write enums as names, such as "Camera" for EntityTypeAll or directive
            // names in Denials.
            options.Converters.Add(new JsonStringEnumConverter());
            this.data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFilePath), options);
            // Users maps a user name to a group name. An unknown user or group throws
            // KeyNotFoundException here, so no service can be built for it.
            this.group = this.data.Groups[this.data.Users[userName]];
        }

        public Version GetVersion()
        {
            // Version.Parse throws on a malformed version string in the file.
            return Version.Parse(this.data.Version);
        }

        public EntitiesResult GetAllEntitiesFirst(int[] entityTypes, int chunkSize)
        {
            // Filters after mapping each entry to its entity type. An empty entityTypes array
            // matches nothing, so a caller wanting every type must list them all.
            var entities = this.data.Entities.Select(ToEntity).Where(entity => entityTypes.Contains(entity.EntityType));
            return this.GetEntitiesNext(new OperationToken { Id = this.StartOperation(entities, chunkSize) });
        }

        public EntitiesResult GetEntitiesNext(OperationToken operationToken)
        {
            var result = new EntitiesResult { OperationToken = operationToken };
            // A token that is unknown or already finished throws KeyNotFoundException in
            // NextChunk.
            result.Entities = this.NextChunk<Entity>(operationToken.Id, out var finished);
            result.IsOperationFinished = finished;
            return result;
        }

        public ClientDirectives[] GetClientDirectives(Guid[] userGroupIds)
        {
            // userGroupIds is not consulted; the result has one element or none.
            return this.group.ClientDirectives == null ? new ClientDirectives[0] : new[] { this.group.ClientDirectives };
        }

        public FirstDirectiveDenialResults GetDirectiveDenialsFirst(int chunkSize)
        {
            // Every camera in the file gets a denial entry, whether or not it is in the logical
            // tree.
            var cameraIds = this.data.Entities.Where(entity => entity.Type == EntityTypeAll.Camera).Select(entity => entity.Id);
            var token = new OperationToken { Id = this.StartOperation(cameraIds.Select(this.ToDenials), chunkSize) };
            return new FirstDirectiveDenialResults { DenialResults = this.GetDirectiveDenialsNext(token) };
        }

        public DirectiveDenialResults GetDirectiveDenialsNext(OperationToken operationToken)
        {
            // NewDenialResults marks the result finished, so the real state from NextChunk
            // overwrites it here.
            var result = NewDenialResults(this.NextChunk<EntityDirectiveDenials>(operationToken.Id, out var finished));
            result.IsOperationFinished = finished;
            result.OperationToken = operationToken;
            return result;
        }

        public DirectiveDenialResults[] GetDirectiveDenialsByEntityIds(Guid[] entityIds)
        {
            // Unknown ids and ids of other entity types are dropped; duplicate camera ids are
            // kept.
            var cameraIds = entityIds.Where(id => this.data.Entities.Any(entity => entity.Id == id && entity.Type == EntityTypeAll.Camera)).ToArray();
            return cameraIds.Length == 0 ? new DirectiveDenialResults[0] : new[] { NewDenialResults(cameraIds.Select(this.ToDenials).ToArray()) };
        }

        public AuthenticationGroupEntity GetLoggedInUsersGroup()
        {
            return new AuthenticationGroupEntity { IsAdminGroup = this.group.IsAdminGroup };
        }

        public LogicalTreeResult GetLogicalTreeFirst(Guid rootEntityId, int depth, int chunkSize)
        {
            // The tree is served flat: every listed id becomes one item. First throws
            // InvalidOperationException if an id has no matching entity.
            var items = this.data.LogicalTree.Select(id => new LogicalTreeItem
            {
                IdOfAssociatedEntity = id,
                EntityType = (int)this.data.Entities.First(entity => entity.Id == id).Type
            });
            return this.GetLogicalTreeNext(new LogicalTreeOperationToken { Id = this.StartOperation(items, chunkSize) });
        }

        public LogicalTreeResult GetLogicalTreeNext(LogicalTreeOperationToken operationToken)
        {
            var result = new LogicalTreeResult { OperationToken = operationToken };
            result.Items = this.NextChunk<LogicalTreeItem>(operationToken.Id, out var finished);
            result.IsOperationFinished = finished;
            return result;
        }

        private static DirectiveDenialResults NewDenialResults(EntityDirectiveDenials[] denials)
        {
            // Directives lists every Directive value in enum order. With the eight values, each
            // entity's Denials holds eight bytes in that same order.
            return new DirectiveDenialResults
            {
                Directives = Enum.GetValues<Directive>().Cast<int>().ToArray(),
                EntityType = (int)EntityTypeAll.Camera,
                DenialsPerEntity = denials,
                IsOperationFinished = true
            };
        }

        private EntityDirectiveDenials ToDenials(Guid cameraId)
        {
            Directive[] denied = null;
            // A group without a Denials map, or a camera missing from it, leaves denied null, so
            // every directive is allowed.
            this.group.Denials?.TryGetValue(cameraId, out denied);
            // One single-byte mask per directive. For example, a camera listed with [CamShowLive0]
            // gets Denied only at index 1 and Allowed at the other seven.
            var denials = Enum.GetValues<Directive>().Select(directive => new DenialBytes
            {
                DenialMask = new[] { (byte)(denied != null && denied.Contains(directive) ? DenialBytesMask.Denied : DenialBytesMask.Allowed) }
            });
            return new EntityDirectiveDenials { EntityId = cameraId, Denials = denials.ToArray() };
        }

        private static Entity ToEntity(EntityData item)
        {
            // Vrm and any other type stay a plain Entity; only Camera and Encoder entries get
            // their subtype fields.
            Entity entity = new Entity();
            if (item.Type == EntityTypeAll.Camera)
            {
                entity = new Camera { LogicalCameraNumber = item.LogicalCameraNumber, RemoteConnectionString = item.RemoteConnectionString, VideoInputNumber = item.VideoInputNumber };
            }
            else if (item.Type == EntityTypeAll.Encoder)
            {
                entity = new Encoder { EncoderFamily = item.EncoderFamily, RemoteConnectionUri = item.RemoteConnectionUri, VsgCameraMapping = item.VsgCameraMapping };
            }

            entity.Id = item.Id;
            entity.DisplayName = item.DisplayName;
            entity.EntityType = (int)item.Type;
            entity.ParentId = item.ParentId;
            return entity;
        }

        private Guid StartOperation<T>(IEnumerable<T> items, int chunkSize)
        {
            var token = Guid.NewGuid();
            // For example, with MaxChunkSize 100, a chunkSize of 25 stays 25, while 0, -1 and 500
            // all become 100.
            var size = chunkSize > 0 && chunkSize < this.data.MaxChunkSize ? chunkSize : this.data.MaxChunkSize;
            // The Queue constructor runs the lazy query now, so every item is built once when the
            // operation starts.
            this.operations[token] = new KeyValuePair<int, Queue<object>>(size, new Queue<object>(items.Cast<object>()));
            return token;
        }

        private T[] NextChunk<T>(Guid token, out bool finished)
        {
            // Throws KeyNotFoundException for a token that is unknown or already finished.
            var operation = this.operations[token];
            var chunk = new List<T>();
            // For example, 7 items with size 3 come out as chunks of 3, 3 and 1, and only the last
            // reports finished.
            while (operation.Value.Count > 0 && chunk.Count < operation.Key)
            {
                // The cast fails if T differs from the item type queued by the matching First
                // call.
                chunk.Add((T)operation.Value.Dequeue());
            }

            // An operation with no items finishes on its first call and returns an empty array.
            finished = operation.Value.Count == 0;
            if (finished)
            {
                this.operations.Remove(token);
            }

            return chunk.ToArray();
        }

        /// <summary>
        /// Shape of the JSON file. Property names must match the file's keys exactly, since no
        /// naming policy or case-insensitive option is set.
        /// </summary>
        private class Data
        {
            public string Version { get; set; }
            public int MaxChunkSize { get; set; }
            public Dictionary<string, string> Users { get; set; }
            public Dictionary<string, GroupData> Groups { get; set; }
            public List<EntityData> Entities { get; set; }
            /// <summary>
            /// Ids of the entities in the logical tree, in the order they are served. Each id must
            /// name an entry of Entities.
            /// </summary>
            public List<Guid> LogicalTree { get; set; }
        }

        private class GroupData
        {
            public bool IsAdminGroup { get; set; }
            public ClientDirectives ClientDirectives { get; set; }
            /// <summary>
            /// Per camera id, the directives denied to this group.
            /// </summary>
            public Dictionary<Guid, Directive[]> Denials { get; set; }
        }

        private class EntityData
        {
            public EntityTypeAll Type { get; set; }
            public Guid Id { get; set; }
            public string DisplayName { get; set; }
            public Guid ParentId { get; set; }
            public int LogicalCameraNumber { get; set; }
            public string RemoteConnectionString { get; set; }
            public int VideoInputNumber { get; set; }
            public EncoderFamily EncoderFamily { get; set; }
            public string RemoteConnectionUri { get; set; }
            public Dictionary<int, Guid> VsgCameraMapping { get; set; }
        }
    }
}
