/*
 * Holds what one configuration scan collected: client directives, directive denial chunks,
 * entities keyed by id and logical tree items; only the entity dictionary exists from
 * construction, the rest stay null until filled.
 */
using System;
using System.Collections.Generic;
using Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess;

namespace Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig
{
    public class BvmsConfigScanResult
    {
        public BvmsConfigScanResult()
        {
            Entities = new Dictionary<Guid, Entity>();
        }

        public ClientDirectives ClientDirectives { get; set; }
        public FirstDirectiveDenialResults FirstDirectiveDenialResults { get; set; }
        public IEnumerable<DirectiveDenialResults> DenialResults { get; set; }
        public IDictionary<Guid, Entity> Entities { get; private set; }
        public IEnumerable<LogicalTreeItem> LogicalTreeItems { get; set; }
    }
}
