/*
 * Makes socket operations on SocketAsyncEventArgs awaitable without allocating a task per call.
 * Each extension method resets the awaitable, starts the operation, and marks it completed if the
 * socket finished synchronously. Otherwise the Completed event and OnCompleted meet through a
 * shared continuation slot. Each awaitable serves one operation at a time, and GetResult turns the
 * args' SocketError into a SocketException.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Puffin.AutoTest
{
    public sealed class SocketAwaitable : INotifyCompletion
    {
        /// <summary>
        /// Marks the slot as already finished when the event fires before any continuation was
        /// registered.
        /// </summary>
        private static readonly Action SENTINEL = () => { };

        internal bool m_wasCompleted;
        internal Action m_continuation;
        internal SocketAsyncEventArgs m_eventArgs;

        public SocketAwaitable(SocketAsyncEventArgs eventArgs)
        {
            m_eventArgs = eventArgs ?? throw new ArgumentNullException("eventArgs");

            m_eventArgs.Completed += delegate
            {
                // If a continuation is already stored, it runs. Otherwise the slot is swapped to
                // SENTINEL; if a continuation got in first, the swap returns it and it runs.
                var prev = m_continuation ?? Interlocked.CompareExchange(ref m_continuation, SENTINEL, null);
                prev?.Invoke();
            };
        }

        internal void Reset()
        {
            m_wasCompleted = false;
            m_continuation = null;
        }

        public SocketAwaitable GetAwaiter() { return this; }

        public bool IsCompleted { get { return m_wasCompleted; } }

        public void OnCompleted(Action continuation)
        {
            // Finding SENTINEL means the operation completed before registration, so the
            // continuation is started on the thread pool instead of being stored.
            if (m_continuation == SENTINEL ||
                Interlocked.CompareExchange(
                    ref m_continuation, continuation, null) == SENTINEL)
            {
                Task.Run(continuation);
            }
        }

        public void GetResult()
        {
            if (m_eventArgs.SocketError != SocketError.Success)
                throw new SocketException((int)m_eventArgs.SocketError);
        }
    }

    public static class SocketExtensions
    {
        public static SocketAwaitable ConnectAsync(this Socket socket, SocketAwaitable awaitable)
        {
            awaitable.Reset();
            // A false return means the operation finished synchronously and raises no Completed
            // event, so the await must see IsCompleted as true.
            if (!socket.ConnectAsync(awaitable.m_eventArgs))
                awaitable.m_wasCompleted = true;
            return awaitable;
        }

        public static SocketAwaitable ReceiveAsync(this Socket socket, SocketAwaitable awaitable)
        {
            awaitable.Reset();
            if (!socket.ReceiveAsync(awaitable.m_eventArgs))
                awaitable.m_wasCompleted = true;
            return awaitable;
        }

        public static SocketAwaitable SendAsync(this Socket socket, SocketAwaitable awaitable)
        {
            awaitable.Reset();
            try
            {
                if (!socket.SendAsync(awaitable.m_eventArgs))
                    awaitable.m_wasCompleted = true;
            }
            catch (SocketException e)
            {
                switch (e.ErrorCode)
                {
                    case 10037:
                    case 10058:
                        // No completion event follows, so the error completes the awaitable here
                        // and GetResult throws it.
                        awaitable.m_eventArgs.SocketError = e.SocketErrorCode;
                        awaitable.m_wasCompleted = true;
                        break;
                    default:
                        throw;
                }
            }
            return awaitable;
        }
    }
}
