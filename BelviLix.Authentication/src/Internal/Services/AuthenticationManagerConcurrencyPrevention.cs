using BelviLix.Authentication.Interfaces;
using BelviLix.Authentication.Internal.Interfaces;
using BelviLix.Authentication.Internal.Utils;
using System;
using System.Threading.Tasks;

namespace BelviLix.Authentication.Internal.Services
{
    /// <summary>
    /// The concurrency prevention of the <see cref="IAuthenticationManager"/>.
    /// This is crucial because we are using a shared HTTP listener.
    /// </summary>
    internal class AuthenticationManagerConcurrencyPrevention : IAuthenticationManager
    {
        /// <summary>
        /// Wraps another manager so that only one operation runs at a time; a second call while one
        /// is active throws instead of waiting.
        /// </summary>
        private IAuthenticationManager _authManager;

        /// <summary>
        /// An empty string means idle; any other value is the name of the running operation.
        /// </summary>
        private string _activeOperation = string.Empty;

        /// <summary>
        /// Guards the check and set of <see cref="_activeOperation"/>.
        /// </summary>
        private readonly object _activeOperationLock = new object();

        public IAuthConfig Config => _authManager.Config;

        public AuthenticationManagerConcurrencyPrevention(IAuthenticationManager authManager)
        {
            _authManager = authManager;
        }

        public Task<IAuthResult> SignInAsync()
        {
            Log.Verbose<AuthenticationManagerConcurrencyPrevention>($"{nameof(SignInAsync)}()");

            return PerformNonConcurrently(() => { return _authManager.SignInAsync(); }, nameof(SignInAsync));
        }

        public Task<IAuthResult> GetUserInfoAsync(string accessToken)
        {
            Log.Verbose<AuthenticationManagerConcurrencyPrevention>($"{nameof(GetUserInfoAsync)}()");

            return PerformNonConcurrently(() => { return _authManager.GetUserInfoAsync(accessToken); }, nameof(GetUserInfoAsync));
        }
        public Task<IAuthResult> RefreshSessionAsync(string refreshToken)
        {
            Log.Verbose<AuthenticationManagerConcurrencyPrevention>($"{nameof(RefreshSessionAsync)}()");

            return PerformNonConcurrently(() => { return _authManager.RefreshSessionAsync(refreshToken); }, nameof(RefreshSessionAsync));
        }

        public Task<bool> SignOutAsync(string idToken)
        {
            Log.Verbose<AuthenticationManagerConcurrencyPrevention>($"{nameof(SignOutAsync)}()");

            return PerformNonConcurrently(() => { return _authManager.SignOutAsync(idToken); }, nameof(SignOutAsync));
        }

        /// <summary>
        /// Performs operation ensuring no other operation is running.
        /// </summary>
        /// <typeparam name="TTask">The type of <see cref="Task"/> being run.</typeparam>
        /// <param name="operationTaskFunc">The actual task operation to run.</param>
        /// <param name="operationName">Operation name of the task.</param>
        /// <returns>The result of the operation.</returns>
        private TTask PerformNonConcurrently<TTask>(Func<TTask> operationTaskFunc, string operationName) where TTask : Task
        {
            Log.Verbose<AuthenticationManagerConcurrencyPrevention>($"{nameof(PerformNonConcurrently)}()");

            lock (_activeOperationLock)
            {
                // Built before the check, while it still names the operation that was active.
                string errorMsg = $"Operation \"{_activeOperation}\" was active while trying to invoke \"{operationName}\"";

                // This check-then-set runs under a lock, so concurrent calls cannot both pass it.
                if (!string.IsNullOrEmpty(_activeOperation))
                {
                    Log.Error<AuthenticationManagerConcurrencyPrevention>(errorMsg);
                    throw new InvalidOperationException(errorMsg);
                }

                _activeOperation = operationName;
            }

            try
            {
                // Invoking the delegate starts the operation; a synchronous throw is caught below
                // and clears the flag.
                TTask operationResult = operationTaskFunc.Invoke();

                // Start a continuation task that immediately clears the _activeOperation variable when the operation is completed.
                // This should effectively replicate the parent task completing the _activeOperation variable since resetting back to the empty string is the last thing
                // the parent function should ever do.
                operationResult.ContinueWith((task) => { _activeOperation = string.Empty; }, TaskContinuationOptions.ExecuteSynchronously);

                // Also return the result in order to allow handling the result down the chain
                return operationResult;
            }
            catch (Exception)
            {
                _activeOperation = string.Empty;
                throw;
            }
        }
    }
}
