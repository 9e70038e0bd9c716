/*
 * Lets an editor pick a file as a promoted search result. The stored Path is both the selector's
 * saved value and its description. When the target filter is built, the path is resolved to a
 * UnifiedFile, and that file's index ID becomes an IDs filter.
 */
using EPiServer.Data.Dynamic;
using EPiServer.Data;
using Jalrelix.EPiServer.BestBets;
using Jalrelix.EPiServer.UI;
using Jalrelix.Api.Querying;
using Jalrelix.Api.Querying.Filters;
using Jalrelix;
using Jalrelix.Helpers;
using EPiServer.Web.Hosting;

namespace Jalrelix.EPiServer.Cms
{
    [EmbeddedJavascriptResource("Jalrelix.EPiServer.Cms.UI.Scripts.jalrelix-cms.js")]
    [BestBetTarget("Jalrelix.Cms.filePicker", DisplayName = "File", SortOrder=200)]
    public class UnifiedFileBestBetSelector : IBestBetSelector, IDynamicData
    {
        public string Path { get; set; }

        Identity IDynamicData.Id { get; set; }

        public IBestBetSelector Parse(string input)
        {
            return new UnifiedFileBestBetSelector { Path = input };
        }
        public string Description
        {
            get { return Path; }
        }

        public Filter GetTargetSelectionFilter()
        {
            UnifiedFile unifiedFile = VirtualPathHandler.Instance.GetFile(Path, true) as UnifiedFile;
            // A path that no longer resolves to a UnifiedFile yields null instead of a filter.
            if(unifiedFile.IsNull())
            {
                return null;
            }

            return new IdsFilter(new[] { unifiedFile.GetIndexId() });
        }
    }
}
