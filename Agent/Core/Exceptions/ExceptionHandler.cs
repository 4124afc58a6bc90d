using System;
using System.Collections.Generic;

namespace Agent.Core.Exceptions
{
    /// <summary>
    /// One step in handling an exception: returns the exception to pass on to the next strategy,
    /// another exception in its place, or null once it is handled.
    /// </summary>
    public interface IExceptionStrategy
    {
        Exception ProcessException(Exception e);
    }

    public interface IExceptionHandler
    {
        void HandleException(Exception e);
    }

    /// <summary>
    /// An ordered list of strategies; each exception goes through them in turn until one handles it.
    /// </summary>
    public class ExceptionStrategies
    {
        public IList<IExceptionStrategy> Strategies { get; } = new List<IExceptionStrategy>();

        public Exception Process(Exception e)
        {
            IExceptionStrategy[] strategies;
            lock (Strategies)
                strategies = new List<IExceptionStrategy>(Strategies).ToArray();
            foreach (var strategy in strategies)
            {
                if (e == null)
                    break;
                e = strategy.ProcessException(e);
            }
            return e;
        }
    }

    /// <summary>
    /// Handles exceptions through the process-wide DefaultStrategies.
    /// </summary>
    public class ExceptionHandler : IExceptionHandler
    {
        public static ExceptionStrategies DefaultStrategies { get; } = new ExceptionStrategies();

        public static void HandleException(Exception e)
        {
            DefaultStrategies.Process(e);
        }

        void IExceptionHandler.HandleException(Exception e)
        {
            HandleException(e);
        }

        /// <summary>
        /// Sends exceptions that nothing caught through the default strategies, and what they leave
        /// through the given last strategy.
        /// </summary>
        public static void HandleUnhandledAppDomainExceptions(IExceptionStrategy lastStrategy)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var remaining = DefaultStrategies.Process(args.ExceptionObject as Exception);
                if (remaining != null)
                    lastStrategy.ProcessException(remaining);
            };
        }
    }

    /// <summary>
    /// Handles every exception by doing nothing with it.
    /// </summary>
    public class NullStrategy : IExceptionStrategy
    {
        public Exception ProcessException(Exception e)
        {
            return null;
        }
    }

    /// <summary>
    /// Passes on the exception thrown inside a reflected call instead of its TargetInvocationException.
    /// </summary>
    public class UnwrapTargetInvocationExceptionsStrategy : IExceptionStrategy
    {
        public Exception ProcessException(Exception e)
        {
            while (e is System.Reflection.TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            return e;
        }
    }

    /// <summary>
    /// Lets the first exception of a kind through, then holds back others of that kind until
    /// suppressFor has passed since the last one let through; after forgetAfter without any of
    /// that kind it starts afresh.
    /// </summary>
    public class ExceptionFloodWatcher
    {
        private readonly TimeSpan _suppressFor;
        private readonly TimeSpan _forgetAfter;
        private DateTime? _lastPassed;
        private DateTime? _lastSeen;

        public ExceptionFloodWatcher(TimeSpan suppressFor, TimeSpan forgetAfter)
        {
            _suppressFor = suppressFor;
            _forgetAfter = forgetAfter;
        }

        public bool Passes(DateTime now)
        {
            lock (this)
            {
                if (_lastSeen == null || now - _lastSeen > _forgetAfter)
                    _lastPassed = null;
                _lastSeen = now;
                if (_lastPassed != null && now - _lastPassed < _suppressFor)
                    return false;
                _lastPassed = now;
                return true;
            }
        }
    }

    /// <summary>
    /// Holds back floods of exceptions: each exception type has a watcher, either one set in
    /// FloodWatchers or a general one with this strategy's windows. A held back exception is handled.
    /// </summary>
    public class GeneralExceptionFloodStrategy : IExceptionStrategy
    {
        private readonly TimeSpan _suppressFor;
        private readonly TimeSpan _forgetAfter;

        public IDictionary<Type, ExceptionFloodWatcher> FloodWatchers { get; } = new Dictionary<Type, ExceptionFloodWatcher>();

        public GeneralExceptionFloodStrategy(TimeSpan suppressFor, TimeSpan forgetAfter)
        {
            _suppressFor = suppressFor;
            _forgetAfter = forgetAfter;
        }

        public Exception ProcessException(Exception e)
        {
            ExceptionFloodWatcher watcher;
            lock (FloodWatchers)
            {
                if (!FloodWatchers.TryGetValue(e.GetType(), out watcher))
                    FloodWatchers.Add(e.GetType(), watcher = new ExceptionFloodWatcher(_suppressFor, _forgetAfter));
            }
            return watcher.Passes(DateTime.UtcNow) ? e : null;
        }
    }
}
