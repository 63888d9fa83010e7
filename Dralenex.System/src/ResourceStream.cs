/*
 * Presents another stream as read-only: reads, seeks, length and position pass straight to it,
 * while writes, length changes and Flush throw NotSupportedException. Closing it closes the
 * wrapped stream and then disposes any extra objects given to the constructor, so one close
 * releases everything the stream depends on.
 */
using System;
using System.IO;

namespace Dralenex.System
{
    /// <summary>
    /// Wraps a stream and exposes it as a read-only <see cref="Stream"/>.
    /// </summary>
    public class ResourceStream : Stream
    {
        private Stream _BaseStream;
        /// <summary>
        /// Disposed in array order by Close, after the wrapped stream is closed. It is null when
        /// the single-argument constructor is used, and Close checks for that.
        /// </summary>
        private IDisposable[] _RelatedResources;

        #region Constructors

        internal ResourceStream(Stream baseStream)
        {
            _BaseStream = baseStream;
        }

        internal ResourceStream(Stream baseStream, params IDisposable[] relatedResources)
        {
            _BaseStream = baseStream;
            _RelatedResources = relatedResources;
        }

        #endregion

        #region Properties

        public override bool CanRead
        {
            get { return _BaseStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _BaseStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { return _BaseStream.Length; }
        }

        public override long Position
        {
            get
            {
                return _BaseStream.Position;
            }
            set
            {
                _BaseStream.Position = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Stream.Dispose calls Close, so a using block around this stream also runs this cleanup.
        /// </summary>
        public override void Close()
        {
            _BaseStream.Close();
            if (_RelatedResources != null)
            {
                foreach (IDisposable relatedResource in _RelatedResources)
                {
                    relatedResource.Dispose();
                }
            }
        }

        /// <summary>
        /// Callers that flush this read-only stream get this exception rather than a no-op.
        /// </summary>
        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _BaseStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _BaseStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
