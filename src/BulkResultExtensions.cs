/*
 * Merges one bulk indexing result into another by adding its items and its elapsed time.
 */
using System.Collections.Generic;
using System.Linq;
using Jalrelix.Api;

namespace Jalrelix.EPiServer.Cms
{
	public static class BulkResultExtensions
    {
        public static void Append(this BulkResult baseResult, BulkResult bulkResult)
        {
            // A null item list on the base result counts as empty before the new items are
            // appended.
            var items = (baseResult.Items ?? new BulkResultItem[0]).ToList();
            items.AddRange(bulkResult.Items);
            baseResult.Items = items;
            baseResult.Took += bulkResult.Took;
        }
    }
}
