/*
 * Turns an exception from the search service into text for the log and tells a 404 answer, which
 * on delete means the document was not in the index, from other failures.
 */
using System;
using System.Net;
using Jalrelix.Api.Ids;

namespace Jalrelix.EPiServer.Cms
{
    public static class ExceptionExtensions
    {
        public static string ExplainIndexException(this Exception exception)
        {
            var serviceException = exception as ServiceException;
            if (serviceException != null)
            {
                return string.Format("The search service answered {0} ({1}): {2}", (int)serviceException.StatusCode, serviceException.StatusCode, serviceException.Message);
            }

            return exception.Message;
        }

        public static string ExplainDeleteException(this Exception exception, Type type, DocumentId id)
        {
            if (exception.Is404())
            {
                return string.Format("{0} with id {1} is not in the index", type.Name, id);
            }

            return string.Format("Unable to delete {0} with id {1}. {2}", type.Name, id, exception.ExplainIndexException());
        }

        public static bool Is404(this Exception exception)
        {
            var serviceException = exception as ServiceException;
            return serviceException != null && serviceException.StatusCode == HttpStatusCode.NotFound;
        }
    }
}
