/*
 * The line rules that the recovery pipe's client and server share, over a plain local pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace DecoyBell.Tests
{
    /// <summary>
    /// The anonymous pipe pair lives entirely inside the test process. The server end writes, and
    /// the client end, opened from the server's handle, reads.
    /// </summary>
    public class IpcLineTests : IDisposable
    {
        private readonly AnonymousPipeServerStream _writer = new AnonymousPipeServerStream(PipeDirection.Out);
        private readonly AnonymousPipeClientStream _reader;

        public IpcLineTests()
        {
            _reader = new AnonymousPipeClientStream(PipeDirection.In, _writer.ClientSafePipeHandle);
        }

        [Fact]
        public void WriteLine_ReadLine_TrimsCrLfAndByteOrderMarkAndDropsTheRest()
        {
            // WriteLine supplies the line end. ReadLine strips the leading byte order mark as well
            // as the CRLF.
            DecoyBellIpc.WriteLine(_writer, "\uFEFFOK|LIFTED|done", Stopwatch.StartNew(), 2000);
            byte[] extra = Encoding.UTF8.GetBytes("ignored\n");
            // A second line written after the first is never returned, because ReadLine hands back
            // only the first line.
            _writer.Write(extra, 0, extra.Length);

            Assert.Equal("OK|LIFTED|done", DecoyBellIpc.ReadLine(_reader, Stopwatch.StartNew(), 2000));
        }

        [Fact]
        public void Lines_PastMaxMessageBytesAreRefused()
        {
            // 4094 characters plus CRLF is one byte too many to send.
            Assert.Throws<InvalidDataException>(() =>
                DecoyBellIpc.WriteLine(_writer, new string('a', DecoyBellIpc.MaxMessageBytes - 1), Stopwatch.StartNew(), 2000));

            // A run of MaxMessageBytes bytes with no line end is refused before any newline could
            // arrive.
            byte[] noNewline = Encoding.UTF8.GetBytes(new string('a', DecoyBellIpc.MaxMessageBytes));
            _writer.Write(noNewline, 0, noNewline.Length);
            Assert.Throws<InvalidDataException>(() => DecoyBellIpc.ReadLine(_reader, Stopwatch.StartNew(), 2000));
        }

        [Fact]
        public void ReadLine_FailsAtTheSharedDeadlineAndOnEarlyClose()
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            // The read and the following write share one stopwatch and a 300 ms budget.
            Assert.Throws<TimeoutException>(() => DecoyBellIpc.ReadLine(_reader, elapsed, 300));
            // The deadline is spent, so the next step of the same exchange fails at once.
            Assert.Throws<TimeoutException>(() => DecoyBellIpc.WriteLine(_writer, "PING", elapsed, 300));

            // Closing the writer ends the stream. The reader then reports end of stream rather
            // than waiting for its timeout.
            _writer.Dispose();
            Assert.Throws<EndOfStreamException>(() => DecoyBellIpc.ReadLine(_reader, Stopwatch.StartNew(), 2000));
        }

        public void Dispose()
        {
            _reader.Dispose();
            _writer.Dispose();
        }
    }
}
