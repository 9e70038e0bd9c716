using System;
using System.Runtime.Serialization;

namespace Jalrelix.EPiServer.Cms {
  [Serializable]
  public class PageIndexerException : Exception {
    public PageIndexerException() {
    }

    public PageIndexerException(string message) : base(message) {
    }

    public PageIndexerException(string message, Exception inner) : base(message, inner) {
    }

    protected PageIndexerException(SerializationInfo info, StreamingContext context) : base(info, context) {
    }
  }
}
