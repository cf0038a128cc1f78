/*
 * Reads configuration from an IDataAccessService into one BvmsConfigScanResult.
 * ScanBvmsConfiguration runs the steps in turn: entities only when a type filter is passed, client
 * directives only when the logged-in user's group is not the admin group, then directive denials
 * and logical tree items, which are always fetched. Each paged step uses the same loop: a First
 * call returns a chunk with a finished flag and an operation token, and Next is called with the
 * latest token until the flag is set. Every step goes through the one service instance given to
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess;
using log4net;

namespace Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig
{
    public class BvmsConfigScanner : IBvmsConfigScanner
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BvmsConfigScanner));

        private const int ChunkSizeDefaultValue = -1;
        private const int ChunkSize = -1;

        /// <summary>
        /// Chunk sizes passed to GetAllEntitiesFirst and GetDirectiveDenialsFirst respectively.
        /// </summary>
        private const int ChunkSizeForEntities = 500;
        private const int ChunkSizeForDirectives = 500;

        private IDataAccessService dataAccessService;

        public BvmsConfigScanner(IDataAccessService dataAccessService)
        {
            this.dataAccessService = dataAccessService;
        }

        public BvmsConfigScanResult ScanBvmsConfiguration(EntityTypeAll[] entityTypeFilter)
        {
            var scanResult = new BvmsConfigScanResult();

            // A null filter skips entity retrieval, leaving Entities an empty dictionary.
            if (entityTypeFilter != null)
            {
                // An empty filter fetches the entities of every type.
                var entityTypes = entityTypeFilter.Any() ? entityTypeFilter : Enum.GetValues<EntityTypeAll>();
                RetrieveEntities(scanResult, entityTypes, ChunkSizeForEntities);
            }

            var loggedInUsersGroup = GetLoggedInUsersGroup();
            // For an admin group ClientDirectives stays null in the result.
            if (loggedInUsersGroup.IsAdminGroup)
            {
                Logger.DebugFormat(
                    "ClientDirectives are not retrieved because the user belongs to the Admin-UserGroup.");
            }
            else
            {
                RetrieveClientDirectives(scanResult);
            }

            RetrieveDirectiveDenialResults(scanResult, ChunkSizeForDirectives);
            RetrieveLogicalTreeItems(scanResult, ChunkSize);

            Logger.DebugFormat("Finished scan of configuration.");

            return scanResult;
        }

        private AuthenticationGroupEntity GetLoggedInUsersGroup()
        {
            return dataAccessService.GetLoggedInUsersGroup();
        }

        /// <summary>
        /// Forwards straight to the service without paging or caching.
        /// </summary>
        public DirectiveDenialResults[] GetDirectiveDenialsByEntityIds(Guid[] guid)
        {
            return dataAccessService.GetDirectiveDenialsByEntityIds(guid);
        }

        private void RetrieveEntities(BvmsConfigScanResult scanResult, EntityTypeAll[] entityTypeFilter, int chunkSize)
        {
            Logger.DebugFormat("Starting to retrieve entities; chunkSize: {0} entities.", chunkSize);

            int totalEntityCount = 0;
            int chunkCount = 0;
            var retrievedEntities = new List<Entity>();
            // Filter values are sent to the service as their integer enum values.
            var entityTypes = entityTypeFilter.Cast<int>().ToArray();
            var entitiesResult = dataAccessService.GetAllEntitiesFirst(entityTypes, chunkSize);
            // The first chunk is counted here so the loop below handles only follow-up chunks;
            // chunkCount is therefore at least one.
            retrievedEntities.AddRange(entitiesResult.Entities);
            chunkCount++;
            totalEntityCount += entitiesResult.Entities.Count();
            while (!entitiesResult.IsOperationFinished)
            {
                // Each Next call needs the token from the most recent result, not from the first
                // one.
                var continuationToken = entitiesResult.OperationToken;
                entitiesResult = dataAccessService.GetEntitiesNext(continuationToken);
                retrievedEntities.AddRange(entitiesResult.Entities);
                chunkCount++;
                totalEntityCount += entitiesResult.Entities.Count();
            }

            foreach (var entity in retrievedEntities)
            {
                // Assigning through the indexer rather than Add means an id seen twice keeps the
                // later entity instead of throwing, so the logged total can exceed the
                // dictionary's size.
                scanResult.Entities[entity.Id] = entity;
            }

            Logger.DebugFormat("Retrieved {0} entities in {1} chunk(s).", totalEntityCount, chunkCount);
        }

        private void RetrieveClientDirectives(BvmsConfigScanResult scanResult)
        {
            // Only the first returned ClientDirectives is kept; a null or empty array leaves the
            // property null.
            var clientDirectives = dataAccessService.GetClientDirectives(null);
            if (clientDirectives != null && clientDirectives.Any())
            {
                scanResult.ClientDirectives = clientDirectives[0];
            }
        }

        private void RetrieveDirectiveDenialResults(BvmsConfigScanResult scanResult, int chunkSize)
        {
            Logger.DebugFormat("Starting to retrieve directives; chunkSize: {0} directives.", chunkSize);

            int totalDirCount = 0;
            int chunkCount = 0;
            var retrievedDirResults = new List<DirectiveDenialResults>();
            // The whole first response is kept in FirstDirectiveDenialResults, and its
            // DenialResults also becomes the first element of the DenialResults list.
            scanResult.FirstDirectiveDenialResults = dataAccessService.GetDirectiveDenialsFirst(chunkSize);

            var dirResults = scanResult.FirstDirectiveDenialResults.DenialResults;
            retrievedDirResults.Add(dirResults);
            totalDirCount += dirResults.Directives.Count();
            chunkCount++;
            while (!dirResults.IsOperationFinished)
            {
                var continuationToken = dirResults.OperationToken;
                dirResults = dataAccessService.GetDirectiveDenialsNext(continuationToken);
                // Chunks are kept as separate DirectiveDenialResults objects, not merged into one
                // directive list.
                retrievedDirResults.Add(dirResults);
                totalDirCount += dirResults.Directives.Count();
                chunkCount++;
            }

            scanResult.DenialResults = retrievedDirResults;

            Logger.DebugFormat("Retrieved {0} directives in {1} chunk(s).", totalDirCount, chunkCount);
        }

        private void RetrieveLogicalTreeItems(BvmsConfigScanResult scanResult, int chunkSize)
        {
            Logger.DebugFormat("Starting to retrieve LogicalTreeItems; chunkSize: {0} items.", chunkSize);

            int totalItemCount = 0;
            int chunkCount = 0;
            var retrievedItems = new List<LogicalTreeItem>();
            var rootEntityId = Guid.Empty;
            var logicalTreeResult = dataAccessService.GetLogicalTreeFirst(rootEntityId, ChunkSize, chunkSize);
            retrievedItems.AddRange(logicalTreeResult.Items);
            totalItemCount += logicalTreeResult.Items.Count();
            
            chunkCount++;
            while (!logicalTreeResult.IsOperationFinished)
            {
                LogicalTreeOperationToken continuationToken = logicalTreeResult.OperationToken;
                logicalTreeResult = dataAccessService.GetLogicalTreeNext(continuationToken);
                // Items from every chunk are flattened into one list in arrival order.
                retrievedItems.AddRange(logicalTreeResult.Items);
                totalItemCount += logicalTreeResult.Items.Count();
                chunkCount++;
            }

            scanResult.LogicalTreeItems = retrievedItems;

            Logger.DebugFormat("Retrieved {0} LogicalTreeItems in {1} chunk(s).", totalItemCount, chunkCount);
        }
    }
}
