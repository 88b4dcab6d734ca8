/*
 * Lets code subscribe to an IObservable with a lambda. On wraps the action in an observer and
 * returns the subscription, whose Dispose ends it. Errors and completion notifications are
 * ignored.
 */
using System;

namespace MobileWaiter.IikoPlugin
{
    internal static class Observe
    {
        public static IDisposable On<T>(this IObservable<T> source, Action<T> onNext)
        {
            return source.Subscribe(new Observer<T>(onNext));
        }

        private sealed class Observer<T> : IObserver<T>
        {
            private readonly Action<T> _onNext;

            public Observer(Action<T> onNext)
            {
                _onNext = onNext;
            }

            public void OnNext(T value)
            {
                _onNext(value);
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }
    }
}
