using System;
using System.Threading;
using Caliburn.Micro;
using Sydenor.Backend.Auth.Messages;

namespace Sydenor.Backend.Common.Cancellation
{
    /// <summary>
    /// Cancels the user operation token when the access token of the user is removed (logout or forced logout),
    /// and starts a new one for the next user.
    /// </summary>
    public class UserCancellationTokenProvider : ICancellationTokenProvider, IHandle<ApiAccessTokenChangedMessage>
    {
        private CancellationTokenSource userOperationSource = new CancellationTokenSource();

        public UserCancellationTokenProvider(IEventAggregator messenger)
        {
            if (messenger == null)
            {
                throw new ArgumentNullException(nameof(messenger));
            }

            messenger.Subscribe(this);
        }

        public CancellationToken GetUserOperationToken()
        {
            return userOperationSource.Token;
        }

        public void Handle(ApiAccessTokenChangedMessage message)
        {
            if (message.AccessToken != null)
            {
                return;
            }

            var old = Interlocked.Exchange(ref userOperationSource, new CancellationTokenSource());
            old.Cancel();
            old.Dispose();
        }
    }
}
