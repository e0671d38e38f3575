/*
 * Defines shared Polly retry policies, async and sync, that retry a MySQL call only when the
 * server reports a deadlock or lock wait timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Polly;
using MySql.Data.MySqlClient;

namespace Sony.Norraro.Database
{
    public class FaultHandlingPolicy
    {
        private const int _DeadlockErrorCode = 1213;
        private const int _LockWaitTimeoutErrorCode = 1205;
        private static readonly List<int> _RetryErrorCodes = new List<int>()
        {
            _DeadlockErrorCode, _LockWaitTimeoutErrorCode
        };

        /// <summary>
        /// Allows up to five retries after the first failure, waiting 1, 2, 3, 4 and then 5
        /// seconds, 15 in all; any other exception passes straight through.
        /// </summary>
        public static readonly Polly.Retry.RetryPolicy MySqlRetryPolicyAsync = Polly.Policy.Handle<MySqlException>(exception => _RetryErrorCodes.Contains(exception.Number)).WaitAndRetryAsync(5, retryAttempt => TimeSpan.FromSeconds(retryAttempt));
        public static readonly Polly.Retry.RetryPolicy MySqlRetryPolicy = Polly.Policy.Handle<MySqlException>(exception => _RetryErrorCodes.Contains(exception.Number)).WaitAndRetry(5, retryAttempt => TimeSpan.FromSeconds(retryAttempt));
    }
}
