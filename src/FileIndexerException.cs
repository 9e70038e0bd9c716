/*
 * Exception type for file indexer failures with the usual constructor set. The [Serializable]
 * attribute and the protected serialization constructor let instances be serialized and restored.
 */
using System;

namespace Jalrelix.EPiServer.Cms
{
  [Serializable]
  public class FileIndexerException : Exception
  {
    public FileIndexerException() { }
    public FileIndexerException( string message ) : base( message ) { }
    public FileIndexerException( string message, Exception inner ) : base( message, inner ) { }

    protected FileIndexerException(
      System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context )
      : base( info, context ) { }
  }
}
