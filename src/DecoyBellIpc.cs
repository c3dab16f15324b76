/*
 * Provides a local named-pipe channel through which another process asks the running instance to
 * remove its network block. The server thread accepts one connection at a time and reads one
 * newline-terminated UTF-8 command. It answers with a single line, OK|LIFTED|message,
 * OK|NONE|message or ERR|message, then closes the connection. Both sides share ReadLine, WriteLine
 * and a Stopwatch deadline, so one whole exchange must finish within a single timeout and each
 * line is capped at MaxMessageBytes. The client checks the pipe's security and server process
 * before sending and turns every failure into a NetworkRestoreResult instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DecoyBell
{
    internal static class DecoyBellIpc
    {
        /// <summary>
        /// Server and client must use this exact name.
        /// </summary>
        internal const string PipeName = "FileMon-Ipc-2ebe49c0-57d8-4c5b-88fc-41e24c89e2bc";
        /// <summary>
        /// Serves as both pipe buffer size and the limit for one line including its terminator.
        /// </summary>
        internal const int MaxMessageBytes = 4096;

        internal static PipeSecurity BuildAdminPipeSecurity()
        {
            // The owner is Administrators, and the DACL is protected so nothing is inherited.
            // Network logons are denied, and SYSTEM and Administrators get full control. No other
            // principal gets an entry.
            PipeSecurity security = new PipeSecurity();
            security.SetOwner(SecureProgramDataStore.AdministratorsSid);
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            SecurityIdentifier networkSid =
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
            security.AddAccessRule(new PipeAccessRule(
                networkSid,
                PipeAccessRights.FullControl,
                AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(
                SecureProgramDataStore.SystemSid,
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                SecureProgramDataStore.AdministratorsSid,
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Reads until the first newline, all within the time left on the shared Stopwatch.
        /// </summary>
        internal static string ReadLine(PipeStream pipe, Stopwatch elapsed, int timeoutMs)
        {
            byte[] buffer = new byte[MaxMessageBytes];
            int count = 0;
            while (count < buffer.Length)
            {
                int remaining = GetRemainingTime(elapsed, timeoutMs);
                Task<int> read = pipe.ReadAsync(buffer, count, buffer.Length - count);
                WaitForIo(read, remaining);
                int bytesRead = read.GetAwaiter().GetResult();
                if (bytesRead == 0)
                {
                    throw new EndOfStreamException(
                        "The recovery pipe closed before sending a complete message.");
                }

                // Searches only the bytes just read. Anything after the newline is discarded
                // because each connection carries a single line.
                int lineEnd = Array.IndexOf(buffer, (byte)'\n', count, bytesRead);
                if (lineEnd >= 0)
                {
                    string line = Encoding.UTF8.GetString(buffer, 0, lineEnd);
                    // For example, "PING\r\n" yields bytes up to the newline, "PING\r", and
                    // trimming the CR gives "PING"; a leading UTF-8 byte order mark is removed as
                    // well.
                    return line.TrimStart('\uFEFF').TrimEnd('\r');
                }

                // No newline yet: the next read appends after these bytes. Filling all 4096 bytes
                // without one falls through to the size error.
                count += bytesRead;
            }

            throw new InvalidDataException("The recovery pipe message exceeded its size limit.");
        }

        internal static void WriteLine(PipeStream pipe, string line, Stopwatch elapsed, int timeoutMs)
        {
            // The limit includes the CRLF. FormatMessage caps messages at 1027 characters, which
            // is at most about 3081 UTF-8 bytes plus a short prefix, under 4096.
            byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
            if (data.Length > MaxMessageBytes)
            {
                throw new InvalidDataException("The recovery pipe message exceeded its size limit.");
            }
            int remaining = GetRemainingTime(elapsed, timeoutMs);
            WaitForIo(pipe.WriteAsync(data, 0, data.Length), remaining);
        }

        /// <summary>
        /// For example, with a 4000 ms timeout and 3900 ms elapsed this returns 100; at 4000 ms or
        /// more it throws.
        /// </summary>
        internal static int GetRemainingTime(Stopwatch elapsed, int timeoutMs)
        {
            long remaining = timeoutMs - elapsed.ElapsedMilliseconds;
            if (remaining <= 0)
            {
                throw new TimeoutException("The recovery pipe request timed out.");
            }
            return (int)remaining;
        }

        private static void WaitForIo(Task operation, int remainingMs)
        {
            try
            {
                // Returns normally only if the operation finished in time.
                if (operation.Wait(remainingMs)) return;
            }
            catch (AggregateException)
            {
                // Rethrows the original exception instead of the AggregateException wrapper.
                operation.GetAwaiter().GetResult();
                throw;
            }

            // On timeout the operation is still running. This continuation marks any later fault
            // as handled so it does not surface as an unobserved task exception.
            operation.ContinueWith(
                task => task.Exception.Handle(_ => true),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw new TimeoutException("The recovery pipe request timed out.");
        }
    }

    internal sealed class DecoyBellIpcServer : IDisposable
    {
        /// <summary>
        /// Covers the read and the write of one request together.
        /// </summary>
        private const int RequestTimeoutMs = 4000;
        private readonly Func<NetworkRestoreResult> _onRestoreNetwork;
        private readonly Thread _workerThread;
        /// <summary>
        /// Signalled by Dispose to wake ListenLoop out of its wait for a client.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private volatile bool _disposed;

        public DecoyBellIpcServer(Func<NetworkRestoreResult> onRestoreNetwork)
        {
            if (onRestoreNetwork == null) throw new ArgumentNullException("onRestoreNetwork");
            _onRestoreNetwork = onRestoreNetwork;
            // A background thread, so it does not keep the process alive.
            _workerThread = new Thread(ListenLoop);
            _workerThread.IsBackground = true;
            _workerThread.Name = "DecoyBell-IPC";
            _workerThread.Start();
        }

        private void ListenLoop()
        {
            // Built once and reused for every pipe instance.
            PipeSecurity pipeSecurity = DecoyBellIpc.BuildAdminPipeSecurity();

            while (!_disposed)
            {
                NamedPipeServerStream server = null;
                try
                {
                    // Allows one instance only, so a fresh one can be created only after the
                    // finally block disposes this one.
                    server = new NamedPipeServerStream(
                        DecoyBellIpc.PipeName,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        DecoyBellIpc.MaxMessageBytes,
                        DecoyBellIpc.MaxMessageBytes,
                        pipeSecurity);

                    IAsyncResult waitResult = server.BeginWaitForConnection(null, null);
                    WaitHandle[] handles = new WaitHandle[] { waitResult.AsyncWaitHandle, _stopEvent };
                    // Index 1 is the stop event, which ends the loop without serving a client.
                    int signaled = WaitHandle.WaitAny(handles);
                    if (signaled == 1 || _disposed) break;

                    // The client is served on this same thread, so the next client can connect
                    // only after this response is written.
                    server.EndWaitForConnection(waitResult);
                    HandleClient(server);
                }
                catch
                {
                    // A failing client or pipe creation ends only that iteration. The 150 ms pause
                    // keeps repeated failures from spinning.
                    if (_disposed) break;
                    Thread.Sleep(150);
                }
                finally
                {
                    if (server != null)
                    {
                        // Errors while disposing are ignored so the loop can continue.
                        try { server.Dispose(); } catch { }
                    }
                }
            }
        }

        private void HandleClient(NamedPipeServerStream server)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            // Exactly one command is read per connection.
            string command = DecoyBellIpc.ReadLine(server, elapsed, RequestTimeoutMs);
            string response = GetResponse(command);
            DecoyBellIpc.WriteLine(server, response, elapsed, RequestTimeoutMs);
        }

        private string GetResponse(string command)
        {
            // Commands match ignoring case.
            if (string.Equals(command, "PING", StringComparison.OrdinalIgnoreCase))
            {
                return "OK|PONG";
            }

            if (!string.Equals(command, "RESTORE_NETWORK", StringComparison.OrdinalIgnoreCase))
            {
                return "ERR|Unknown IPC command.";
            }

            try
            {
                NetworkRestoreResult result = _onRestoreNetwork();
                // LIFTED means the callback reported that something was removed, NONE means
                // success with nothing to remove, and any failure becomes ERR.
                string prefix = result.Success
                    ? (result.RemovedAny ? "OK|LIFTED|" : "OK|NONE|")
                    : "ERR|";
                return prefix + FormatMessage(result.Message);
            }
            catch (Exception ex)
            {
                return "ERR|" + FormatMessage(ex.Message);
            }
        }

        private static string FormatMessage(string message)
        {
            // CR and LF become spaces so the message cannot end the response line early. Text
            // beyond 1024 characters is cut and marked with "...".
            string text = (message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            if (text.Length <= 1024) return text;
            return text.Substring(0, 1024) + "...";
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            _stopEvent.Set();
            // Waits at most 500 ms for the worker before disposing the stop event.
            try { _workerThread.Join(500); } catch { }
            _stopEvent.Dispose();
        }
    }

    internal static class DecoyBellIpcClient
    {
        public static NetworkRestoreResult RequestNetworkRestore(int timeoutMs)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            try
            {
                // Anonymous impersonation level, so the server cannot act with the client's
                // identity.
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                    ".", DecoyBellIpc.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
                    TokenImpersonationLevel.Anonymous))
                {
                    // Connecting draws on the same deadline as the request itself.
                    pipe.Connect(DecoyBellIpc.GetRemainingTime(elapsed, timeoutMs));
                    // The server's security descriptor and owning process are checked before any
                    // command is written.
                    byte[] serverSddl = pipe.GetAccessControl().GetSecurityDescriptorBinaryForm();
                    SecureProgramDataStore.AssertAdminOnlySecurity(
                        new RawSecurityDescriptor(serverSddl, 0),
                        "the connected recovery pipe");
                    NativeMethods.AssertAdminPipeServerProcess(pipe.SafePipeHandle);

                    DecoyBellIpc.WriteLine(pipe, "RESTORE_NETWORK", elapsed, timeoutMs);
                    string response = DecoyBellIpc.ReadLine(pipe, elapsed, timeoutMs);
                    return ParseResponse(response);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including timeouts and failed checks, comes back as a result
                // carrying only the exception message.
                return new NetworkRestoreResult { Message = ex.Message };
            }
        }

        private static NetworkRestoreResult ParseResponse(string response)
        {
            // Prefixes match ordinally and are case-sensitive, unlike the server's command
            // matching.
            if (response.StartsWith("OK|LIFTED|", StringComparison.Ordinal))
            {
                return new NetworkRestoreResult
                {
                    Success = true,
                    RemovedAny = true,
                    Message = response.Substring("OK|LIFTED|".Length)
                };
            }
            if (response.StartsWith("OK|NONE|", StringComparison.Ordinal))
            {
                return new NetworkRestoreResult
                {
                    Success = true,
                    Message = response.Substring("OK|NONE|".Length)
                };
            }
            if (response.StartsWith("ERR|", StringComparison.Ordinal))
            {
                return new NetworkRestoreResult
                {
                    Message = response.Substring("ERR|".Length)
                };
            }

            // Any other reply gets a fixed message instead of the raw text.
            return new NetworkRestoreResult
            {
                Message = "Unexpected response from the DecoyBell recovery pipe."
            };
        }
    }
}
