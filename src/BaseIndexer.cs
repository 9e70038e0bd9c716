/*
 * Sends files to the search index through the shared client instance, one at a time, in batches,
 * or for removal, for derived indexers to call. The single-file path swallows an exception from
 * its first attempt and tries once more. The batch path cuts the input into slices of batchSize
 * and sends the very first file on its own before the rest of its slice. The results of the slices
 * are merged into one bulk result. TryDelete turns any exception from the delete into false with a
 * null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalrelix.Helpers;
using EPiServer.Web.Hosting;
using Jalrelix.Api;
using Jalrelix.Api.Ids;



namespace Jalrelix.EPiServer.Cms
{
  public abstract class BaseIndexer
  {
    protected IndexResult Index(UnifiedFile file)
    {
      ObjectExtensions.ValidateNotNullArgument(file, "file");

      // An exception here is discarded and control falls through to a second attempt below, whose
      // exception reaches the caller.
      try
      {
        return EPiSearchClient.Instance.Index(file);
      }
      catch
      {
      }

      return EPiSearchClient.Instance.Index(file);
    }

    protected BulkResult Index(IEnumerable<UnifiedFile> files, int batchSize)
    {
      ObjectExtensions.ValidateNotNullArgument(files, "files");

      var result = new BulkResult()
        {
          Items = new List<BulkResultItem>(),
          Took = 0
        };

      if (files.Any())
      {
        // With 5 files and batchSize 2, batch takes the values 0, 1 and 2 (0, 2 and 4 are below
        // 5): file 1 goes alone, then file 2, then files 3 and 4, then file 5.
        for (int batch = 0; batch * batchSize < files.Count(); batch++)
        {
          var currentBatch = files.Skip(batch * batchSize).Take(batchSize);

          if (currentBatch.Any())
          {
            BulkResult batchResult = null;

            if (batch == 0)
            {
              var first = new List<UnifiedFile>();
              first.Add(currentBatch.First());
              batchResult = EPiSearchClient.Instance.Index(first);

              // if the first item failed, try it once more
              if (!batchResult.Items.First().Ok)
                batchResult = EPiSearchClient.Instance.Index(first);
              
              // Only the result of the last attempt is appended, so a first try that fails and
              // then succeeds on retry leaves no failed item.
              result.Append(batchResult);

              if (currentBatch.Count() > 1)
              {
                batchResult = EPiSearchClient.Instance.Index(currentBatch.Skip(1));
                result.Append(batchResult);
              }
            }
            else
            {
              batchResult = EPiSearchClient.Instance.Index(currentBatch);
              result.Append(batchResult);
            }
          }
        }
      }

      return result;
    }

    protected DeleteResult Delete(UnifiedFile file)
    {
      ObjectExtensions.ValidateNotNullArgument(file, "file");

      // The index entry is addressed by the file's runtime type and its index id.
      return EPiSearchClient.Instance.Delete(file.GetType(), file.GetIndexId(), null);
    }

    protected bool TryDelete(UnifiedFile file, out DeleteResult result)
    {
      ObjectExtensions.ValidateNotNullArgument(file, "file");

      try
      {
        result = FileIndexer.Instance.Delete(file);
        return true;
      }
      catch
      {
        // Any exception gives false with a null result, so callers must check the return value
        // before reading result.
        result = null;
        return false;
      }
    }
  }
}
