/*
 * Holds eight video and PTZ rights for one camera identifier and line number; all rights start
 * false, and two helpers switch every right on or off together.
 */
namespace Ixdalin.Vms.Backend.VrmAuthPluginService.Service
{
    public class CameraPermission
    {
        /// <summary>
        /// Only the identifier and line number are set here, so a new instance grants nothing until
        /// rights are set.
        /// </summary>
        public CameraPermission(string cameraIdentifier, int lineNumber)
        {
            CameraIdentifier = cameraIdentifier;
            LineNumber = lineNumber;
        }

        public string CameraIdentifier { get; set; }
        public int LineNumber { get; set; }
        public bool ViewLiveVideo { get; set; }
        public bool PlaybackVideo { get; set; }
        public bool DeleteVideo { get; set; }
        public bool ProtectVideo { get; set; }
        public bool UnprotectVideo { get; set; }
        public bool ExportVideo { get; set; }
        public bool RestrictVideo { get; set; }
        public bool UsePtz { get; set; }

        /// <summary>
        /// Sets all eight flags; a new right property must be added here and in
        /// RemoveAllPermissions to stay covered.
        /// </summary>
        public void GrantAllPermissions()
        {
            DeleteVideo = true;
            PlaybackVideo = true;
            ExportVideo = true;
            ProtectVideo = true;
            RestrictVideo = true;
            UnprotectVideo = true;
            ViewLiveVideo = true;
            UsePtz = true;
        }

        public void RemoveAllPermissions()
        {
            DeleteVideo = false;
            PlaybackVideo = false;
            ExportVideo = false;
            ProtectVideo = false;
            RestrictVideo = false;
            UnprotectVideo = false;
            ViewLiveVideo = false;
            UsePtz = false;
        }
    }
}
