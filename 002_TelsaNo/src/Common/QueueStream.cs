/*
 * An in-memory pipe: Write copies each chunk into its own array and queues it, and Read drains
 * queued chunks into the caller's buffer, blocking until a first chunk arrives or ReadTimeout runs
 * out. Writers are serialized by one lock and readers by another, and a ManualResetEventSlim wakes
 * a waiting reader when a writer enqueues. When a chunk is only partly consumed, its tail waits in
 * a one-slot holder that the next read takes before the queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace BRIVERIA.Galteno.Common
{
    public class QueueStream : Stream
    {
        private readonly object _outSync = new object();
        private readonly object _inSync = new object();
        private readonly ConcurrentQueue<ArraySegment<byte>> _availableSegments = new ConcurrentQueue<ArraySegment<byte>>();
        private readonly ManualResetEventSlim _dataAvailableEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Tail of a chunk that did not fit the last Read; TryDequeue hands it out before anything
        /// queued so byte order is kept.
        /// </summary>
        private ArraySegment<byte>? _remainingSegments = null;
        private bool _isDisposed;

        /// <summary>
        /// Milliseconds a Read may wait for its first chunk; -1, set by the constructor, waits
        /// without limit.
        /// </summary>
        public int ReadTimeout;

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override long Length => throw new NotSupportedException();
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override bool CanRead => true;

        public QueueStream()
        {
            ReadTimeout = -1;
        }

        public override void Close()
        {
            base.Close();
        }

        /// <summary>
        /// Discards every queued chunk and any leftover tail rather than delivering them; holding
        /// both locks keeps Write and Read out while clearing.
        /// </summary>
        public override void Flush()
        {
            lock (_inSync)
            {
                lock (_outSync)
                {
                    while (_availableSegments.TryDequeue(out ArraySegment<byte> _))
                        ;
                    _remainingSegments = null;
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_isDisposed) throw new ObjectDisposedException("Cannot access a disposed object.");

            var msStart = Environment.TickCount;
            var readSoFar = 0;
            var readAtLeastOnce = false;

            lock (_outSync)
            {
                // Clears a signal left from earlier writes so an empty queue makes the loop wait
                // rather than spin; chunks queued before this are still found by TryDequeue.
                _dataAvailableEvent.Reset();
                while (readSoFar < count && !_isDisposed)
                {
                    if (!TryDequeue(out ArraySegment<byte> result))
                    {
                        // Only the first chunk is waited for; once something has been read, an
                        // empty queue ends the call with a short count.
                        if (readAtLeastOnce) break;
                        else WaitDataOrTimeout(msStart);
                    }
                    else
                    {
                        readAtLeastOnce = true;
                        // Example: count 10 with chunks of 4 and 8 bytes queued. The first copies
                        // 4; the second copies min(6, 8) = 6, its last 2 bytes go to
                        // _remainingSegments, and 10 is returned.
                        var readThisTime = Math.Min(count - readSoFar, result.Count);
                        if (readThisTime < result.Count)
                        {
                            _remainingSegments = new ArraySegment<byte>(result.Array, result.Offset + readThisTime, result.Count - readThisTime);
                        }
                        Array.Copy(result.Array, result.Offset, buffer, offset + readSoFar, readThisTime);
                        readSoFar += readThisTime;
                    }
                }
            }

            return readSoFar;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Task.FromResult(Read(buffer, offset, count));
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_isDisposed) throw new ObjectDisposedException("Cannot access a disposed object.");

            lock (_inSync)
            {
                // Copies the caller's bytes so the caller may reuse its buffer without altering
                // queued data.
                var newBuffer = new byte[count];
                Array.Copy(buffer, offset, newBuffer, 0, count);
                _availableSegments.Enqueue(new ArraySegment<byte>(newBuffer));
                _dataAvailableEvent.Set();
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (_isDisposed) return;

            _isDisposed = true;
            // Signalling before Flush wakes a Read blocked in WaitDataOrTimeout; it sees
            // _isDisposed, leaves the loop and releases _outSync, which Flush needs.
            _dataAvailableEvent.Set();
            Flush();
            base.Dispose(disposing);
            _dataAvailableEvent.Dispose();
        }

        private bool TryDequeue(out ArraySegment<byte> result)
        {
            if (_remainingSegments != null)
            {
                result = _remainingSegments.Value;
                _remainingSegments = null;
                return true;
            }
            return _availableSegments.TryDequeue(out result);
        }

        private void WaitDataOrTimeout(int msStart)
        {
            // Counts from the start of the Read: with ReadTimeout 5000 and 1200 ms gone, the wait
            // is 3800 ms; an unsignalled wait throws TimeoutException.
            var msToWait = ReadTimeout == -1 ? -1 : ReadTimeout - (Environment.TickCount - msStart);
            if (!_dataAvailableEvent.Wait(msToWait)) throw new TimeoutException("No data available");
        }
    }
}
