/*
 * Counts completion signals and runs the success action once, when Done has been called at least
 * the expected number of times. The error action runs on the first Error call only.
 */
using System;

namespace daldenia.Core
{
    public class Callback
    {
        private int ExpectedCallCount;
        private int CallCount = 0;

        private Action SuccessCallback;
        private Action<Exception> ErrorCallback;

        public bool HasError
        {
            get;
            private set;
        }

        public bool Called
        {
            get;
            private set;
        }

        public Callback(int expectedCallCount, Action successCallback, Action<Exception> errorCallback)
        {
            ExpectedCallCount = expectedCallCount;
            SuccessCallback = successCallback;
            ErrorCallback = errorCallback;
        }

        public void Done()
        {
            CallCount++;

            // Example: with an expected count of 3, calls 1 and 2 return early and call 3 runs the
            // success action. Later calls return because Called is set. Error does not block
            // success.
            if (ExpectedCallCount > CallCount || Called)
            {
                return;
            }

            Called = true;
            SuccessCallback();
        }

        public void Error(Exception e = null)
        {
            if (HasError)
            {
                return;
            }

            HasError = true;
            ErrorCallback(e);
        }
    }
}
