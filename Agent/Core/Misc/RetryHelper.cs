using System;
using System.Collections.Generic;
using System.Threading;

namespace Agent.Core.Misc
{
    public static class RetryHelper
    {
        ///<summary>
        ///Retries operation on condition of failure untill the condition is met
        ///<param name="mainAction">What action we are trying to perform</param>
        ///<param name="maxRetries">Maximum number of retries</param>
        ///<param name="intervalBetweenRetries">Interval between retries</param>
        ///</summary>

        public static bool RetryOnFailure(Func<bool> mainAction, int maxRetries, TimeSpan intervalBetweenRetries)
        {

            // Keep trying the main action untill we hit the maximum number of tries.
            // At the end of which return the result.
            do
            {
                // mainAction always runs at least once, even when maxRetries is 0 or less.
                // maxRetries counts total calls, so 3 gives up to 3 calls. A sleep also follows
                // the last failed call. An exception from mainAction is not caught and ends the
                // loop at once.
                bool result = mainAction();
                
                if (result == true)
                {
                    return result;
                }
 
                // Means the wait time should be greater than 0 milliseconds.
                if (intervalBetweenRetries > TimeSpan.Zero)
                {
                    // Wait after performing the necessary action for given time.
                    System.Threading.Thread.Sleep((int)intervalBetweenRetries.TotalMilliseconds);
                }
 
                // Decrement the count for the maximum number of times we want to perform the action.
            } while (--maxRetries > 0);
 
            // Reached after maxRetries calls that all returned false, or after a single such call
            // when maxRetries is 0 or less.
            return false;
        }

        //* ------------------------------------------------------------------------------- *
        ///<summary>
        ///Retries operation on occurence of exception
        ///<param name="mainAction">What action we are trying to perform</param>
        ///<param name="maxRetries">Maximum number of retries</param>
        ///<param name="intervalBetweenRetries_mS">Interval between retries (ms)</param>
        ///</summary>

        public static void RetryOnException(Action mainAction, int maxRetries, int intervalBetweenRetries_mS)
        {
            // maxRetries counts total attempts: 3 allows up to 3 calls, with sleeps only between
            // them. With maxRetries of 0 or less, the first failure is rethrown at once.
            do
            {
                try
                {
                    mainAction();
                    break;
                }
                catch (Exception e)
                {
                    // If we reach the maximum number of failures, rethrow the exception for the caller to handle.
                    // This is usefull for anyone using this function as they can decide on a further course of action.
                    if (--maxRetries <= 0)
                    {
                        Console.WriteLine(e);
                        // A bare throw keeps the original stack trace.
                        throw;
                    }

                    // Means the wait time should be greater than 0 milliseconds.
                    if (intervalBetweenRetries_mS > 0)
                    {
                        // Wait after performing the necessary action for given time.
                        System.Threading.Thread.Sleep(intervalBetweenRetries_mS);
                    }
                }
            } while (maxRetries > 0);
        }

        //* ------------------------------------------------------------------------------- *
        ///<summary>
        ///Retries operation on occurence of exception
        ///<param name="mainAction">What action we are trying to perform</param>
        ///<param name="maxRetries">Maximum number of retries</param>
        ///<param name="intervalBetweenRetries_mS">Interval between retries (ms)</param>
        ///</summary>

        public static void RetryOnException(Action mainAction, List<Action> performActions, int maxRetries, int intervalBetweenRetries_mS, ref List<bool> conditionals)
        {
            do
            {
                try
                {
                    int i = 0;
                    // conditionals needs at least performActions.Count items. An action runs only
                    // while its flag is true, and the flag is cleared once it succeeds. So each
                    // action succeeds at most once across attempts, and the cleared flags stay
                    // cleared in the caller's list. An action that throws keeps its flag and runs
                    // again on the next attempt.
                    for(i = 0; i < performActions.Count; i ++)
                    {
                        if (conditionals[i])
                        {
                            performActions[i]();
                            conditionals[i] = false;
                        }
                    }
                    // Runs only after every pending action succeeds in this attempt. A failure in
                    // either counts as one attempt.
                    mainAction();
                    break;
                }
                catch (Exception e)
                {
                    // If we reach the maximum number of failures, rethrow the exception for the caller to handle.
                    // This is usefull for anyone using this function as they can decide on a further course of action.
                    if (--maxRetries <= 0)
                    {
                        Console.WriteLine(e);
                        throw;
                    }

                    // Means the wait time should be greater than 0 milliseconds.
                    if (intervalBetweenRetries_mS > 0)
                    {
                        // Wait after performing the necessary action for given time.
                        System.Threading.Thread.Sleep(intervalBetweenRetries_mS);
                    }
                }
            } while (maxRetries > 0);
        }


        //* ------------------------------------------------------------------------------- *
        ///<summary>
        ///Retries operation on occurence of exception
        ///<param name="mainAction">What action we are trying to perform</param>
        ///<param name="maxRetries">Maximum number of retries</param>
        ///<param name="intervalBetweenRetries">Interval between retries</param>
        ///</summary>

        public static void RetryOnException(Func<bool> mainAction, int maxRetries, TimeSpan intervalBetweenRetries)
        {
            do
            {
                try
                {
                    // Invoke the original action whose success isn't guaranteed since it will be surrounded by a try/catch block.
                    // If there is a failure, it will raise an exception for us to catch.
                    mainAction();
                    
                    break;
                }
                catch (Exception)
                {
                    // If we reach the maximum number of failures, rethrow the exception for the caller to handle.
                    // This is usefull for anyone using this function as they can decide on a further course of action.
                    if (--maxRetries <= 0)
                    {
                        throw;
                    }

                    // Means the wait time should be greater than 0 milliseconds.
                    if (intervalBetweenRetries > TimeSpan.Zero)
                    {
                        // Wait after performing the necessary action for given time.
                        System.Threading.Thread.Sleep((int)intervalBetweenRetries.TotalMilliseconds);
                    }
                }
            }
            while (maxRetries > 0);
        }
    }
}
