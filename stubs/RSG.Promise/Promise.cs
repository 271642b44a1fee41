// Stand-in for the RSG.Promise package (not served here): only the members the launcher calls.
// A handler attached after the promise settled runs at once, one attached before runs when it
// settles; Then runs on resolve, Catch on reject, Finally on both, and the chain passes the
// outcome on.
using System;
using System.Collections.Generic;

namespace RSG;

public enum PromiseState
{
    Pending,
    Rejected,
    Resolved
}

public class Promise<T>
{
    private readonly object _lock = new();
    private readonly List<Action> _handlers = new();

    public PromiseState CurState { get; private set; } = PromiseState.Pending;

    internal T Value { get; private set; }

    internal Exception Error { get; private set; }

    public void Resolve(T value) => Settle(PromiseState.Resolved, value, null);

    public void Reject(Exception ex) => Settle(PromiseState.Rejected, default, ex);

    private void Settle(PromiseState state, T value, Exception error)
    {
        Action[] handlers;
        lock (_lock)
        {
            if (CurState != PromiseState.Pending)
                throw new InvalidOperationException("The promise is already " + CurState);
            Value = value;
            Error = error;
            CurState = state;
            handlers = _handlers.ToArray();
            _handlers.Clear();
        }

        foreach (var handler in handlers)
            handler();
    }

    internal void WhenSettled(Action handler)
    {
        lock (_lock)
        {
            if (CurState == PromiseState.Pending)
            {
                _handlers.Add(handler);
                return;
            }
        }

        handler();
    }

    public Promise Then(Action<T> onResolved) => Promise.Follow(this, () => onResolved(Value), null, null);
}

public class Promise
{
    private readonly Promise<object> _core = new();

    public void Resolve() => _core.Resolve(null);

    public void Reject(Exception ex) => _core.Reject(ex);

    public Promise Then(Action onResolved) => Follow(_core, onResolved, null, null);

    public Promise Catch(Action<Exception> onRejected) => Follow(_core, null, onRejected, null);

    public Promise Finally(Action onSettled) => Follow(_core, null, null, onSettled);

    /// <summary>
    /// The next promise rejects with the source's error unless a Catch handler took it, or with
    /// the exception of a handler that threw; otherwise it resolves.
    /// </summary>
    internal static Promise Follow<T>(Promise<T> source, Action onResolved, Action<Exception> onRejected, Action onSettled)
    {
        var next = new Promise();
        source.WhenSettled(() =>
        {
            var error = source.Error;
            try
            {
                if (source.CurState == PromiseState.Resolved)
                    onResolved?.Invoke();
                else if (onRejected != null)
                {
                    onRejected(error);
                    error = null;
                }

                onSettled?.Invoke();
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (error == null)
                next.Resolve();
            else
                next.Reject(error);
        });
        return next;
    }
}
