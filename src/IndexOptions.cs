/*
 * Bundles three page indexing switches, all true after construction. A default instance therefore
 * indexes relations, applies the page filter conventions and includes files attached to pages, and
 * callers turn off what they don't need.
 */
namespace Jalrelix.EPiServer.Cms
{
	/// <summary>
	/// Index options specifies and how to index
	/// </summary>
	public class IndexOptions
	{

        /// <summary>
        /// Contructor
        /// </summary>
        public IndexOptions()
        {
            IndexRelations = true;
            FilterPages = true;
            IndexPageFiles = true;
        }

		/// <summary>
		/// Indicates whether relations should be index.
		/// </summary>
		public bool IndexRelations { get; set; }

		/// <summary>
		/// Index pages with regards to filter conventions
		/// </summary>
        public bool FilterPages { get; set; }

		/// <summary>
		/// Should file entries associated with pages also get indexed
		/// </summary>
        public bool IndexPageFiles { get; set; }
	}
}
