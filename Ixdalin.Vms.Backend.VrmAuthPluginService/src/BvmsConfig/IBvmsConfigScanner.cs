namespace Ixdalin.Vms.Backend.VrmAuthPluginService.BvmsConfig
{
    using System;

    using Ixdalin.Vms.Shared.WebServices.Contracts.DataAccess;

    public interface IBvmsConfigScanner
    {
        /// <summary>
        /// The <see cref="BvmsConfigScanResult"/> will contain all client directives and entities defined in the BVMS.
        /// If the <paramref name="entityTypeFilter"/> array is empty, then all available entities are fetched.
        /// Otherwise, all entities with matching entity-type are fetched.
        /// Notice: If a <see cref="BvmsConfigScanResult.Entities"/> dictionary entry is null-ed, then there has been an error fetching the record (which will also be logged).
        /// </summary>
        /// <param name="entityTypeFilter"></param>
        /// <returns></returns>
        BvmsConfigScanResult ScanBvmsConfiguration(EntityTypeAll[] entityTypeFilter);

        /// <summary>
        /// Retrieve the denials of a given (array-of) entity-id
        /// Notice, that the request is a batch-request, so the returning array contains for each entity-id a record including all access denial information
        /// </summary>
        /// <param name="guid">The array of entity-ids, for whom the denial access bits need to be fetched.</param>
        /// <returns></returns>
        DirectiveDenialResults[] GetDirectiveDenialsByEntityIds(Guid[] guid);
    }
}
