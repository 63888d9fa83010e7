/*
 * Collects a binary HTTP response body in one of two modes. Without a WriteHttp delegate, Write
 * buffers bytes in memory, polls the client every 128 KiB and spills to a file once memory exceeds
 * MemoryLimit; WriteTo then copies the buffer out. With a delegate, WriteTo points _OutputStream
 * at the target and runs the delegate, whose writes go straight through. All overloads and the
 * nested Stream adapter funnel into Write(byte[], int, int).
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Web;


namespace Dralenex.System
{
  public class HttpBinaryWriter : HttpWriter
  {
    private MemoryStream _Content;
    /// <summary>
    /// Total bytes accepted while buffering; spills do not reset it.
    /// </summary>
    private int _ContentLength;
    /// <summary>
    /// Value of _ContentLength at the last client check.
    /// </summary>
    private int _LastClientConnectedCheckContentLength;
    private WriteHttp _Write;
    private global::System.IO.Stream _OutputStream;

    /// <summary>
    /// Write-only adapter that forwards writes to the owning writer; reads, seeks and Position
    /// throw NotSupportedException.
    /// </summary>
    public class Stream : global::System.IO.Stream
    {
      private HttpBinaryWriter _Http;

      public Stream( HttpBinaryWriter http )
      {
        _Http = http;
      }

      public override bool CanRead
      {
        get
        {
          return false;
        }
      }

      public override bool CanSeek
      {
        get
        {
          return false;
        }
      }

      public override bool CanWrite
      {
        get
        {
          return true;
        }
      }

      public override void Flush()
      {
      }

      public override long Length
      {
        get
        {
          return _Http.ContentLength;
        }
      }

      public override long Position
      {
        get
        {
          throw new global::System.NotSupportedException();
        }
        set
        {
          throw new global::System.NotSupportedException();
        }
      }

      public override int Read( byte[] buffer, int offset, int count )
      {
        throw new global::System.NotSupportedException();
      }

      public override long Seek( long offset, SeekOrigin origin )
      {
        throw new global::System.NotSupportedException();
      }

      public override void SetLength( long value )
      {
        throw new global::System.NotSupportedException();
      }

      public override void Write( byte[] buffer, int offset, int count )
      {
        _Http.Write( buffer, offset, count );
      }
    }

    public HttpBinaryWriter( HttpContext httpContext
                            , string contentType
                           )
      : base( httpContext, contentType )
    {
      _Content = new MemoryStream();
    }

    public override bool Buffered
    {
      get
      {
        return _Write == null;
      }
    }

    /// <summary>
    /// Moves remaining in-memory bytes into the open file before the base class closes it.
    /// </summary>
    public override void CloseFile()
    {
      if ( null != FileStream )
      {
        _WriteContentToFile();
      }
      base.CloseFile();
    }

    public override int ContentLength
    {
      get
      {
        return _ContentLength;
      }
    }

    public Stream GetStream()
    {
      return new Stream( this );
    }

    public void Write( byte[] b, int count )
    {
      Write( b, 0, count );
    }

    public void Write( byte[] b, int offset, int count )
    {
      if ( _OutputStream == null )
      {
        if ( null == b )
        {
          return;
        }
        _Content.Write( b, offset, count );
        _ContentLength += count;
        // With 4096-byte writes the first check runs on the 33rd write: 32 writes make exactly
        // 131072 bytes, which is not greater than 128 * 1024.
        if ( _ContentLength - _LastClientConnectedCheckContentLength > 128 * 1024 )
        {
          Thread.Sleep(1);
          if ( !HttpContext.Response.IsClientConnected )
          {
            throw new global::System.ApplicationException( "Client disconnected." );
          }
          _LastClientConnectedCheckContentLength = _ContentLength;
        }
        // Taking FileStream.Length as the bytes already spilled, the difference is what is held
        // only in memory.
        if ( _ContentLength - ( FileStream == null ? 0 : FileStream.Length ) > MemoryLimit )
        {
          // If the stream is over allowed size, write its content to a file.
          _WriteContentToFile();
        }
      }
      else
      {
        // Delegate mode skips buffering, the client check and spilling.
        _OutputStream.Write( b, offset, count );
      }
    }

    public override void Write( string s )
    {
      if ( s == null )
      {
        return;
      }
      byte[] u8 = Encoding.UTF8.GetBytes( s );
      Write( u8, u8.Length );
    }

    public void Write( IResource resource )
    {
      using ( ResourceStream stream = resource.Open() )
      {
        // Copies in 4096-byte chunks until Read returns 0; using disposes the resource stream even
        // if a write throws.
        byte[] bytes = new byte[ 4096 ];
        int count = 0;
        while ( ( count = stream.Read( bytes, 0, bytes.Length ) ) != 0 )
        {
          // Write out the resource.
          Write( bytes, count );
        }
      }
    }

    public WriteHttp WriteDelegate
    {
      get
      {
        return _Write;
      }
      set
      {
        _Write = value;
      }
    }

    /// <summary>
    /// The buffer is replaced only when a file stream exists, so without one the bytes stay in
    /// memory.
    /// </summary>
    private void _WriteContentToFile()
    {
      // Make sure a file is opened.
      if ( FilePathAndName == null )
      {
        OpenFile();
      }

      if ( FileStream != null )
      {
        // Make sure all data is written to stream.
        WriteTo( FileStream );
        // Reset content streams.
        _Content = new MemoryStream();
      }
    }

    public override void WriteTo( global::System.IO.Stream stream )
    {
      if ( _Write == null )
      {
        if ( _ContentLength > 0 )
        {
          _Content.WriteTo( stream );
        }
      }
      else
      {
        // Set before the delegate runs so its calls to Write land on the target stream.
        _OutputStream = stream;
        _Write();
      }
    }
  }
}
