/*
 * Logging facade over the log4net root logger. Its helpers run code and event handlers, log any
 * exception, and report success as a bool instead of throwing.
 */
using System;

namespace daldenia.Core
{
    public class Watchdog
    {
        private readonly log4net.ILog Logger = log4net.LogManager.GetLogger("root");

        public void LogDebug(string message)
        {
            Logger.Debug(message);
        }

        public void LogInfo(string message)
        {
            Logger.Info(message);
        }

        /// <summary>
        /// Critical messages are logged at error level, the same as LogError.
        /// </summary>
        public void LogCritical(string message)
        {
            LogError(message);
        }
        
        public void LogCritical(Exception e)
        {
            LogError(e);
        }

        public void LogError(string message)
        {
            Logger.Error(message);
        }

        public void LogError(Exception e)
        {
            Logger.Error(e);
        }

        public bool Wrap(WrapMethod method, Action<Exception> errorCallback = null)
        {
            Exception wrapException;
            try
            {
                method();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                wrapException = e;
            }

            if (errorCallback == null)
            {
                return false;
            }

            // The error callback runs under its own Wrap with no callback, so an exception it
            // throws is only logged.
            Wrap(() => errorCallback(wrapException));
            return false;
        }

        public void UnhandledExceptionWrapper(object sender, UnhandledExceptionEventArgs args)
        {
            // A non-Exception ExceptionObject makes the cast throw, and this Wrap logs that
            // failure.
            Wrap(() => LogError((Exception)args.ExceptionObject));
        }

        public delegate void WrapMethod();

        public bool WrapEvent(Delegate eventd, object sender, EventArgs args)
        {
            if (eventd == null)
            {
                return true;
            }

            bool ok = true;
            Delegate[] eventHandlers = eventd.GetInvocationList();
            // Each handler is invoked on its own, so one failure does not skip the rest.
            // DynamicInvoke delivers handler exceptions wrapped in TargetInvocationException. The
            // result is false if any handler failed, and true when there are no handlers.
            foreach (Delegate eventHandler in eventHandlers)
            {
                if (!Wrap(() => eventHandler.DynamicInvoke(sender, args)))
                {
                    ok = false;
                }
            }

            return ok;
        }
    }
}
