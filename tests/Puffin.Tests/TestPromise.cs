using System;
using System.Threading.Tasks;
using ReactNative.Bridge;
using Xunit;

namespace Puffin.Tests
{
    /// <summary>
    /// The promise a script call gets, settled into a task the test can wait on.
    /// </summary>
    class TestPromise : IPromise
    {
        readonly TaskCompletionSource<object> m_completion = new TaskCompletionSource<object>();

        /// <summary>
        /// What a module method resolves its promise with.
        /// </summary>
        public static object AnswerOf(Action<IPromise> call)
        {
            var promise = new TestPromise();
            call(promise);
            return promise.Result;
        }

        public void Resolve(object value) => m_completion.TrySetResult(value);

        public void Reject(Exception exception) => m_completion.TrySetException(exception);

        public object Result => m_completion.Task.Wait(TimeSpan.FromSeconds(10)) ? m_completion.Task.Result : throw new TimeoutException();

        public Exception Error
        {
            get
            {
                var error = Assert.ThrowsAny<AggregateException>(() => m_completion.Task.Wait(TimeSpan.FromSeconds(10)));
                return error.InnerException;
            }
        }
    }
}
