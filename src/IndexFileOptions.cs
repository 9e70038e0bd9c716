/*
 * Holds one switch that is true by default. FileIndexer runs files through ShouldIndex only while
 * it is set, and ReIndex clears it after doing its own filtering.
 */
namespace Jalrelix.EPiServer.Cms
{
	/// <summary>
	/// Index options specifies and how to index
	/// </summary>
	public class IndexFileOptions
	{
        /// <summary>
        /// Contructor
        /// </summary>
        public IndexFileOptions()
        {
            FilterFiles = true;
        }

		/// <summary>
		/// Index files with regards to filter conventions
		/// </summary>
        public bool FilterFiles { get; set; }
	}
}
