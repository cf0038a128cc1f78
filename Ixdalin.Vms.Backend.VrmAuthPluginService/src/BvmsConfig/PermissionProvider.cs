/*
 * Builds the list of camera permissions for one VRM. GetPermissions takes one configuration scan
 * and returns null unless the VRM GUID maps to a non-null entity. It then keeps only cameras that
 * also appear as camera items in the logical tree. For each camera it finds a network address and
 * video input through the parent encoder and sets a baseline from the client directives. It then
 * fetches that camera's denial bytes through the injected scanner and clears any permission they
 * deny. The static helpers hold no state, and the Log helpers only build debug output.
 */
namespace Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Ixdalin.Vms.Backend.VrmAuthPluginService.Service;
    using Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess;
    using Ixdalin.Vms.Shared.WebServices.Contracts.Shared;
    using Encoder = Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess.Encoder;

    using log4net;

    public partial class PermissionProvider : IPermissionProvider
    {
        /// <summary>
        /// Set once by the constructor and used for one denial request per camera in
        /// GetPermissions.
        /// </summary>
        private readonly IBvmsConfigScanner bvmsConfigScanner;

        /// <summary>
        /// Shared by all instances; the IsDebugEnabled checks around it skip building the long
        /// debug strings when debug logging is off.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PermissionProvider));

        public PermissionProvider(IBvmsConfigScanner bvmsConfigScanner)
        {
            this.bvmsConfigScanner = bvmsConfigScanner;
        }

        /// <summary>
        /// Null and an empty list mean different things: null means the VRM was not found, its
        /// entry was null, or a data access exception was caught, while an empty list means the VRM
        /// exists but no camera qualified.
        /// </summary>
        public List<CameraPermission> GetPermissions(Guid vrmGuid)
        {
            try
            {
                // Entities may hold null values for records that failed to load, so both the key
                // check and the null check below are needed before the VRM counts as present.
                var configScanResult = this.ScanBvmsConfiguration();
                if (!configScanResult.Entities.ContainsKey(vrmGuid))
                {
                    return null;
                }

                var vrmEntity = configScanResult.Entities[vrmGuid];
                // The VRM entity only gates the call; the permissions below are built from all
                // cameras in the scan, not from children of this entity.
                if (vrmEntity == null)
                {
                    return null;
                }

                var cameraPermissions = new List<CameraPermission>();
                // May be null, in which case AssignClientDirectivePermissions grants everything as
                // the baseline.
                ClientDirectives clientDirectives = configScanResult.ClientDirectives;
                if (Logger.IsDebugEnabled)
                {
                    LogClientDirectives(clientDirectives);
                }

                // Keys are the IDs present both in Entities and as camera items in the logical
                // tree; values can still be null or non-camera entities, which the cast below
                // skips.
                var logicalTreeItemIds = FilterCamerasInLogicalTree(configScanResult.Entities, configScanResult.LogicalTreeItems);

                // For every entity with a corresponding logical tree item fill the permissions
                foreach (Guid entityId in logicalTreeItemIds.Keys)
                {
                    IDictionary<Directive, DenialBytes> directiveToDenialBytes = null;

                    // The as-cast yields null both for entities of another type and for null
                    // entries, so both are skipped without a log message.
                    var cameraEntity = configScanResult.Entities[entityId] as Camera;
                    if (cameraEntity != null)
                    {
                        // Every camera (which is an IP camera) should have an encoder as a parent
                        if (!configScanResult.Entities.ContainsKey(cameraEntity.ParentId))
                        {
                            // A camera whose parent is missing gets no CameraPermission at all, so
                            // it is left out of the returned list.
                            Logger.WarnFormat("ParentId not found for camera logical number:{0}", cameraEntity.LogicalCameraNumber);
                            continue;
                        }

                        // If the parent is not an Encoder, the cast gives null, so the permission
                        // is built with an empty network address and video input 0.
                        var encoder = configScanResult.Entities[cameraEntity.ParentId] as Encoder;

                        string networkAddress = string.Empty;
                        int videoInputNumber = 0;
                        if (encoder != null)
                        {
                            string key;

                            // Special treatment for VSG cameras
                            if (encoder.EncoderFamily == EncoderFamily.VideoStreamGateway)
                            {
                                // For a video stream gateway the key comes from the encoder's URI,
                                // and the input number is the mapping key whose value is this
                                // camera's Id. First throws InvalidOperationException when no
                                // entry matches, which the catch below turns into a null result
                                // for the whole call.
                                key = GetKeyFromRemoteConnectionUri(encoder.RemoteConnectionUri);
                                videoInputNumber = encoder.VsgCameraMapping.First(x => x.Value == cameraEntity.Id).Key;
                            }
                            else
                            {
                                // For other encoder families the camera's own connection string
                                // and video input number identify it.
                                key = GetKeyFromRemoteConnectionUri(cameraEntity.RemoteConnectionString);
                                videoInputNumber = cameraEntity.VideoInputNumber;
                            }

                            // Only the NetworkAddress of the parsed connection details is kept;
                            // the rest of the key is not used here.
                            networkAddress = new Service.ConnectionDetails(key).NetworkAddress;
                        }

                        var cameraPermission = new CameraPermission(networkAddress, videoInputNumber);
                        // The baseline must be set before the denials, because
                        // AssignDenialPermissionsToResult only ever clears flags that are already
                        // true.
                        AssignClientDirectivePermissions(cameraPermission, clientDirectives);

                        // The batch call is used with a single ID, so a scan with N qualifying
                        // cameras makes N separate requests.
                        DirectiveDenialResults[] denialResults = this.bvmsConfigScanner.GetDirectiveDenialsByEntityIds(new[] { entityId });
                        // With no result or no per-entity denials the dictionary stays null, and
                        // the baseline from the client directives is kept unchanged.
                        if (denialResults.Length > 0 && denialResults[0].DenialsPerEntity.Length > 0)
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                if (denialResults.Length > 1 || denialResults[0].DenialsPerEntity.Length > 1)
                                {
                                    // Debug-only check; the count shown is the sum of both
                                    // lengths, for example 1 result with 3 entity records logs 4.
                                    Logger.DebugFormat("*** Camera \"{0}\": obtained denials for {1} cameras!", cameraEntity.DisplayName, denialResults.Length + denialResults[0].DenialsPerEntity.Length);
                                }
                            }

                            // Only the first result is used, even if more were returned; the two
                            // checks that follow only log a mismatch and do not reject it.
                            DirectiveDenialResults directiveDenialResult = denialResults[0];
                            if (Logger.IsDebugEnabled && directiveDenialResult.EntityType != (int)EntityTypeAll.Camera)
                            {
                                Logger.DebugFormat("*** Camera \"{0}\": obtained denials for wrong entity type {1}!", cameraEntity.DisplayName, directiveDenialResult.EntityType);
                            }

                            if (Logger.IsDebugEnabled && directiveDenialResult.DenialsPerEntity[0].EntityId != cameraEntity.Id)
                            {
                                Logger.DebugFormat("*** Camera \"{0}\": obtained denials for wrong entity (id = {1})!", cameraEntity.DisplayName, directiveDenialResult.DenialsPerEntity[0].EntityId);
                            }

                            directiveToDenialBytes = DenialsForOneEntityType(directiveDenialResult, cameraEntity);
                        }
                        else
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("   {0} \"{1}\": --- All directives allowed ---", (EntityTypeAll)cameraEntity.EntityType, cameraEntity.DisplayName);
                            }
                        }

                        // A null dictionary leaves the permission as the client directives set it.
                        AssignDenialPermissionsToResult(cameraPermission, directiveToDenialBytes);
                        if (Logger.IsDebugEnabled)
                        {
                            if (directiveToDenialBytes != null)
                            {
                                LogCameraPermissionAndDenialBytes(directiveToDenialBytes, cameraEntity, cameraPermission);
                            }
                        }

                        cameraPermissions.Add(cameraPermission);
                    }
                }

                return cameraPermissions;
            }
            catch (ObjectDisposedException ode)
            {
                // Only these two exception types turn into a null result; any other exception,
                // such as a missing directive key in the denial dictionary, propagates to the
                // caller.
                Logger.Error("An error occured while accessing the DataAccessService.", ode);
                return null;
            }
            catch (System.InvalidOperationException ioe)
            {
                Logger.Error("An error occured while accessing the DataAccessService.", ioe);
                return null;
            }
        }

        /// <summary>
        /// Collects everything into one string so the denial bits and resulting flags appear as a
        /// single log entry; called only when debug is enabled and denials exist.
        /// </summary>
        private static void LogCameraPermissionAndDenialBytes(IDictionary<Directive, DenialBytes> directiveToDenialBytes, Camera cameraEntity, CameraPermission permission)
        {
            var sb = new StringBuilder();

            sb.AppendLine("--------------- Denial Bits and Permission (Start) ---------------");
            sb.AppendLine(string.Format("Camera: {0}", cameraEntity.DisplayName));

            sb.AppendLine("Denial-Bits:");
            foreach (Directive directive in directiveToDenialBytes.Keys)
            {
                // Directive names are right-aligned in a 30-character column to line up with the
                // permission block below.
                sb.AppendLine(string.Format("{0,30} : {1}", directive, ToByteString(directiveToDenialBytes[directive])));
            }

            sb.AppendLine();
            sb.AppendLine("Permission:");
            sb.AppendLine(string.Format("{0,30} : {1}", "CameraIdentifier", permission.CameraIdentifier));
            sb.AppendLine(string.Format("{0,30} : {1}", "DeleteVideo", permission.DeleteVideo));
            sb.AppendLine(string.Format("{0,30} : {1}", "ExportVideo", permission.ExportVideo));
            sb.AppendLine(string.Format("{0,30} : {1}", "LineNumber", permission.LineNumber));
            sb.AppendLine(string.Format("{0,30} : {1}", "PlaybackVideo", permission.PlaybackVideo));
            sb.AppendLine(string.Format("{0,30} : {1}", "ProtectVideo", permission.ProtectVideo));
            sb.AppendLine(string.Format("{0,30} : {1}", "RestrictVideo", permission.RestrictVideo));
            sb.AppendLine(string.Format("{0,30} : {1}", "UnprotectVideo", permission.UnprotectVideo));
            sb.AppendLine(string.Format("{0,30} : {1}", "UsePtz", permission.UsePtz));
            sb.AppendLine(string.Format("{0,30} : {1}", "ViewLiveVideo", permission.ViewLiveVideo));

            sb.AppendLine("--------------- Denial Bits and Permission (End) -----------------");

            Logger.Debug(sb.ToString());
        }

        /// <summary>
        /// Nothing is logged when the directives are null, which matches the grant-all fallback
        /// used for permissions.
        /// </summary>
        private static void LogClientDirectives(ClientDirectives clientDirectives)
        {
            if (clientDirectives != null)
            {
                var sb = new StringBuilder();

                sb.AppendLine();
                sb.AppendLine("--------------------------- Client Directives (Start) ---------------------------");

                sb.AppendLine(string.Format("{0,30} : {1}", "AccessVrmMonitor", clientDirectives.AccessVrmMonitor));
                sb.AppendLine(string.Format("{0,30} : {1}", "AlarmAudioRepeatTime", clientDirectives.AlarmAudioRepeatTime));
                sb.AppendLine(string.Format("{0,30} : {1}", "AlarmDisplay", clientDirectives.AlarmDisplay));
                sb.AppendLine(string.Format("{0,30} : {1}", "AlarmModeLifo", clientDirectives.AlarmModeLifo));
                sb.AppendLine(string.Format("{0,30} : {1}", "AlarmPlaybackRewindTime", clientDirectives.AlarmPlaybackRewindTime));
                sb.AppendLine(string.Format("{0,30} : {1}", "AlarmProcessing", clientDirectives.AlarmProcessing));
                sb.AppendLine(string.Format("{0,30} : {1}", "Allegiant", clientDirectives.Allegiant));
                sb.AppendLine(string.Format("{0,30} : {1}", "AudioIntercom", clientDirectives.AudioIntercom));
                sb.AppendLine(string.Format("{0,30} : {1}", "CloseOperatorClient", clientDirectives.CloseOperatorClient));
                sb.AppendLine(string.Format("{0,30} : {1}", "DeleteVideo", clientDirectives.DeleteVideo));
                sb.AppendLine(string.Format("{0,30} : {1}", "ExportVideo", clientDirectives.ExportVideo));
                sb.AppendLine(string.Format("{0,30} : {1}", "FlexibleCameos", clientDirectives.FlexibleCameos));
                sb.AppendLine(string.Format("{0,30} : {1}", "InactivityLogoffTime", clientDirectives.InactivityLogoffTime));
                sb.AppendLine(string.Format("{0,30} : {1}", "InterruptScreenSaver", clientDirectives.InterruptScreenSaver));
                sb.AppendLine(string.Format("{0,30} : {1}", "Live", clientDirectives.Live));
                sb.AppendLine(string.Format("{0,30} : {1}", "LiveAlarmPriority", clientDirectives.LiveAlarmPriority));
                sb.AppendLine(string.Format("{0,30} : {1}", "LogbookAccess", clientDirectives.LogbookAccess));
                sb.AppendLine(string.Format("{0,30} : {1}", "LogbookExport", clientDirectives.LogbookExport));
                sb.AppendLine(string.Format("{0,30} : {1}", "LogbookImportAndSearch", clientDirectives.LogbookImportAndSearch));
                sb.AppendLine(string.Format("{0,30} : {1}", "ManualAlarmRecording", clientDirectives.ManualAlarmRecording));
                sb.AppendLine(string.Format("{0,30} : {1}", "MaximizeOperatorClient", clientDirectives.MaximizeOperatorClient));
                sb.AppendLine(string.Format("{0,30} : {1}", "MaxPlaybackRewindTime", clientDirectives.MaxPlaybackRewindTime));
                sb.AppendLine(string.Format("{0,30} : {1}", "OperatorChat", clientDirectives.OperatorChat));
                sb.AppendLine(string.Format("{0,30} : {1}", "Playback", clientDirectives.Playback));
                sb.AppendLine(string.Format("{0,30} : {1}", "PlaybackAlarmPriority", clientDirectives.PlaybackAlarmPriority));
                sb.AppendLine(string.Format("{0,30} : {1}", "PrintSaveVideo", clientDirectives.PrintSaveVideo));
                sb.AppendLine(string.Format("{0,30} : {1}", "ProtectVideo", clientDirectives.ProtectVideo));
                sb.AppendLine(string.Format("{0,30} : {1}", "PtzControlOfCameras", clientDirectives.PtzControlOfCameras));
                sb.AppendLine(string.Format("{0,30} : {1}", "RestrictVideo", clientDirectives.RestrictVideo));
                sb.AppendLine(string.Format("{0,30} : {1}", "SelectReferenceImageArea", clientDirectives.SelectReferenceImageArea));
                sb.AppendLine(string.Format("{0,30} : {1}", "SetReferenceImage", clientDirectives.SetReferenceImage));
                sb.AppendLine(string.Format("{0,30} : {1}", "UnprotectVideo", clientDirectives.UnprotectVideo));
                sb.AppendLine(string.Format("{0,30} : {1}", "UnrestrictVideo", clientDirectives.UnrestrictVideo));
                sb.AppendLine(string.Format("{0,30} : {1}", "UserEvents", clientDirectives.UserEvents));
                sb.AppendLine(string.Format("{0,30} : {1}", "VideoAccess", clientDirectives.VideoAccess));

                sb.AppendLine("--------------------------- Client Directives (End) -----------------------------");

                Logger.Debug(sb.ToString());
            }
        }

        /// <summary>
        /// Writes each mask byte as a decimal number, left-aligned to width 2 and followed by a
        /// space, so bytes 0 and 1 give "0  1  ". Three-digit values such as 255 exceed the width
        /// and give "255 ". A null or empty mask gives an empty string.
        /// </summary>
        private static string ToByteString(DenialBytes denialBytes)
        {
            var sb = new StringBuilder();

            if (denialBytes.DenialMask != null)
            {
                if (denialBytes.DenialMask.Length > 0)
                {
                    foreach (byte b in denialBytes.DenialMask)
                    {
                        sb.AppendFormat("{0,-2} ", b);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Given a dictionary of entities, filters out the cameras.
        /// Only the cameras, that are also in the logical tree, are retained.
        /// </summary>
        /// <param name="allEntities">Contains all entities as dictionary</param>
        /// <param name="logicalTreeItems">Contains all logical tree items</param>
        /// <returns></returns>
        private static IDictionary<Guid, Entity> FilterCamerasInLogicalTree(IDictionary<Guid, Entity> allEntities, IEnumerable<LogicalTreeItem> logicalTreeItems)
        {
            var filteredEntities = new Dictionary<Guid, Entity>();

            var allEntityIds = allEntities.Keys;
            // This query is lazy and runs during the Intersect below; a logical tree item
            // contributes its associated entity ID only when its type is Camera.
            var cameraIdsInLogicalTree = logicalTreeItems.Where(item => item.EntityType == (int)EntityTypeAll.Camera).Select(logicalTreeItem => logicalTreeItem.IdOfAssociatedEntity);

            // Filter out all entries, of which there also exists a logical tree item (e.g. remove camera, the user is not allowed to see)
            List<Guid> entityIds = allEntityIds.Intersect(cameraIdsInLogicalTree).ToList();
            // Intersect returns distinct IDs, so a camera listed several times in the logical tree
            // still yields one entry, in the order of the Entities keys.
            if (entityIds.Count > 0)
            {
                foreach (Guid entityId in entityIds)
                {
                    // Entries share the entity objects of allEntities; nothing is copied.
                    filteredEntities[entityId] = allEntities[entityId];
                }
            }

            return filteredEntities;
        }

        /// <summary>
        /// Create a connection key-value out of the remote connection string by removing the protocol.
        /// The resulting key-value string looks like:
        /// [id]|[name]|[username:password]@[ip]:[port]
        /// </summary>
        /// <param name="remoteConnectionString">An arbitrary connection string, that may or may not contain a protocol.</param>
        /// <returns></returns>
        private static string GetKeyFromRemoteConnectionUri(string remoteConnectionString)
        {
            int slashSlashIndex = remoteConnectionString.IndexOf("//", System.StringComparison.OrdinalIgnoreCase);

            if (slashSlashIndex == -1)
            {
                // A string without "//" is taken as already being the key and returned unchanged.
                return remoteConnectionString;
            }
                    
            return remoteConnectionString.Substring(slashSlashIndex + 2);
        }

        /// <summary>
        /// Set the permission if there is no denial directive
        /// </summary>
        private static void AssignClientDirectivePermissions(CameraPermission permission, ClientDirectives clientDirectives)
        {
            // Without client directives the camera starts with every permission, and only the
            // denial bytes can take them away.
            if (clientDirectives == null)
            {
                permission.GrantAllPermissions();
            } 
            else
            {
                permission.ViewLiveVideo = clientDirectives.Live;
                // Playback needs both the Playback and the VideoAccess directive; for example
                // Playback true with VideoAccess false gives PlaybackVideo false.
                permission.PlaybackVideo = clientDirectives.Playback && clientDirectives.VideoAccess;
                permission.ExportVideo = clientDirectives.ExportVideo;
                permission.DeleteVideo = clientDirectives.DeleteVideo;
                permission.ProtectVideo = clientDirectives.ProtectVideo;
                permission.UnprotectVideo = clientDirectives.UnprotectVideo;
                // RestrictVideo is granted only when both RestrictVideo and UnrestrictVideo are
                // set.
                permission.RestrictVideo = clientDirectives.RestrictVideo && clientDirectives.UnrestrictVideo;
                permission.UsePtz = clientDirectives.PtzControlOfCameras;
            }
        }

        /// <summary>
        /// Remove the permissions that are denied by the denial bits
        /// </summary>
        private static void AssignDenialPermissionsToResult(CameraPermission cameraPermission, IDictionary<Directive, DenialBytes> directiveToDenialBytes)
        {
            // Every directive read below must be a key in the dictionary; a missing one throws
            // KeyNotFoundException, which GetPermissions does not catch.
            if (directiveToDenialBytes != null)
            {

                // There are case like, camera is in logical tree, but not in minlogon profile, etc, which is not updating by denial bits, so handling it before processing the denial bits
                if (directiveToDenialBytes[Directive.CamEditControlLayout0].DenialMask[0] == (byte)DenialBytesMask.Denied)
                {
                    // Returning here skips the checks below, so no single flag can remain granted
                    // once the layout directive is denied.
                    cameraPermission.RemoveAllPermissions();
                    return;
                }

                // Only the first byte of each mask is read, and the two bytes are ORed, so either
                // directive denies. For example, live 0 and flexible page 1 give 0 | 1 = 1, which
                // clears ViewLiveVideo.
                if (cameraPermission.ViewLiveVideo && (directiveToDenialBytes[Directive.CamShowLive0].DenialMask[0] |
                    directiveToDenialBytes[Directive.CamShowVideoFlexManPage].DenialMask[0]) != 0)
                {
                    cameraPermission.ViewLiveVideo = false;
                }

                // Either the playback controls or the playback images directive being denied
                // clears PlaybackVideo.
                if (cameraPermission.PlaybackVideo && (directiveToDenialBytes[Directive.CamShowPlaybackControls0].DenialMask[0] |
                    directiveToDenialBytes[Directive.CamShowPlaybackImages0].DenialMask[0]) != 0)
                {
                    cameraPermission.PlaybackVideo = false;
                }

                // Export depends on a single directive, checked the same way on its first byte.
                if (cameraPermission.ExportVideo && directiveToDenialBytes[Directive.CamUseExport0].DenialMask[0] != 0)
                {
                    cameraPermission.ExportVideo = false;
                }

                // There is no denial for DeleteVideo, ProtectVideo & UnprotectVideo
                // Right now, they are granted/ removed according to their corresponding client directive
                if (cameraPermission.UsePtz && (directiveToDenialBytes[Directive.CamControlPreset0].DenialMask[0] |
                    directiveToDenialBytes[Directive.CamUsePTZ0].DenialMask[0]) != 0)
                {
                    // Denial of either the preset or the PTZ directive clears UsePtz.
                    cameraPermission.UsePtz = false;
                }
            }
        }

        /// <param name="denialResults">The resulting denials for the requested entityIds</param>
        /// <param name="entity">The entity to which the oneEntityTypeDenialResult belongs</param>
        /// <returns>The Dictionary of denials for one entity, indexed by the directive</returns>
        private static IDictionary<Directive, DenialBytes> DenialsForOneEntityType(DirectiveDenialResults denialResults, Entity entity)
        {
            // With several entity records, a later record overwrites the earlier bytes for the
            // same directive, so the last one wins.
            IDictionary<Directive, DenialBytes> directiveToDenialBytes = new Dictionary<Directive, DenialBytes>();

            var directives = denialResults.Directives;
            // The cast is used only for the debug message below.
            var entityTypeAll = (EntityTypeAll)denialResults.EntityType;

            foreach (EntityDirectiveDenials entityDenials in denialResults.DenialsPerEntity)
            {
                var denialsForOneEntity = entityDenials.Denials;

                if (Logger.IsDebugEnabled && directives.Length != denialsForOneEntity.Length)
                {
                    Logger.DebugFormat("*** {0} \"{1}\": Directives and DirectivesDenials do not match one to one ({2} != {3})!", entityTypeAll, entity.DisplayName, directives.Length, denialsForOneEntity.Length);
                }

                // Directives and denials are matched by index. If the denials array is shorter,
                // this throws IndexOutOfRangeException, and if it is longer, the extra entries are
                // ignored.
                for (int j = 0; j < directives.Length; j++)
                {
                    var key = (Directive)directives[j];
                    DenialBytes value = denialsForOneEntity[j];

                    // Assigning through the indexer instead of Add means a repeated directive ID
                    // overwrites the earlier value instead of throwing.
                    directiveToDenialBytes[key] = value;
                }
            }

            return directiveToDenialBytes;
        }
    }
}
