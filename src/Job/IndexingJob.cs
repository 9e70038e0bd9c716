/*
 * Runs a full re-index of pages and then files as a stoppable scheduled job, with a static lock
 * allowing one run at a time. Progress goes to the scheduler's status labelled with the site id
 * and item kind, and the returned HTML report combines each pass's result with the collected error
 * messages.
 */
using System;
using System.Text;
using System.Threading;
using EPiServer.BaseLibrary.Scheduling;
using EPiServer.Framework.Initialization;
using EPiServer.PlugIn;

namespace Jalrelix.EPiServer.Cms.Job
{
    [ScheduledPlugIn(DisplayName = "Jalrelix CMS indexing job", SortIndex = 10100)]
    public class IndexingJob : JobBase
    {
        /// <summary>
        /// Static, so it guards across job instances; a second Execute while one is running fails
        /// at once instead of waiting.
        /// </summary>
        private static readonly object jobLock = new object();

        /// <summary>
        /// Set by Stop and read through IsStopped, which is passed to both ReIndex calls as their
        /// stop check.
        /// </summary>
        private bool stop;

        public IndexingJob()
        {
            IsStoppable = true;
        }

        public override string Execute()
        {
            if (!Monitor.TryEnter(jobLock))
            {
                throw new ApplicationException("Indexing job is already running.");
            }
            try
            {
                // Reset so that a stop requested during an earlier run doesn't cancel this one.
                stop = false;
                StringBuilder statusReport = new StringBuilder();
                // Only error messages are kept for the report, while every status message is
                // forwarded to OnStatusChanged.
                PageIndexer.ReIndexResult pageResult = PageIndexer.Instance.ReIndex(s =>
                    {
                        if (s.IsError)
                        {
                            statusReport.AppendLine(s.Message);
                        }

                        OnStatusChanged("Indexing job [" + SiteMappingConfiguration.Instance.SiteId + "] [Page]: " + s.Message);
                    },
                    () => IsStopped());
                // Line breaks become <br /> because the returned report is shown as HTML.
                var message = "Indexing job [" + SiteMappingConfiguration.Instance.SiteId + "] [Page]: " + pageResult.PrintReport().Replace("\n", "<br />");

                if (statusReport.Length > 0)
                {
                    message += "<br />" + statusReport.ToString().Replace("\n", "<br />");
                }

                statusReport.Clear();
                FileIndexer.ReIndexResult fileResult = FileIndexer.Instance.ReIndex(s =>
                {
                    if (s.IsError)
                    {
                        statusReport.AppendLine(s.Message);
                    }

                    OnStatusChanged("Indexing job [" + SiteMappingConfiguration.Instance.SiteId + "] [File]: " + s.Message);
                },
                    () => IsStopped());

                message += "Indexing job [" + SiteMappingConfiguration.Instance.SiteId + "] [File]: " + fileResult.PrintReport().Replace("\n", "<br />");

                if (statusReport.Length > 0)
                {
                    message += "<br />" + statusReport.ToString().Replace("\n", "<br />");
                }

                return message;
            }
            finally
            {
                Monitor.Exit(jobLock);
            }
        }

        public override void Stop()
        {
            stop = true;
        }

        public bool IsStopped()
        {
            return stop;
        }
    }
}
