using System;

namespace LorroFen.Services.Bcf
{
    /// <summary>
    /// Прогресс, который публикует сообщения синхронно.
    /// 
    /// Зачем свой: штатный <c>Progress&lt;T&gt;</c> отдаёт отчёты через
    /// <c>SynchronizationContext.Post</c>, то есть асинхронно. Здесь делегат
    /// вызывается прямо в точке обращения.
    /// </summary>
    internal sealed class SynchronousProgress<T> : System.IProgress<T>
    {
        private readonly Action<T> _handler;

        public SynchronousProgress(Action<T> handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        /// <summary>
        /// The handler runs on the caller's thread before Report returns, so any exception it
        /// throws reaches the caller.
        /// </summary>
        public void Report(T value)
        {
            _handler(value);
        }
    }
}
