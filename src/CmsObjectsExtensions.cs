/*
 * Turns a page reference into text with only its page id and remote site, so ID 42 with work id 7
 * gives the same text as plain 42, and tells a missing or empty page reference.
 */
using EPiServer.Core;

namespace Jalrelix.EPiServer.Cms
{
    public static class CmsObjectsExtensions
    {
        public static string ToStringIgnoringWorkId(this PageReference pageLink)
        {
            var normalized = new PageReference(pageLink.ID, pageLink.RemoteSite);
            return normalized.ToString();
        }

        public static bool IsNullOrEmpty(this PageReference pageLink)
        {
            return pageLink == null || pageLink.CompareToIgnoreWorkID(PageReference.EmptyReference);
        }
    }
}
