/*
 * Declares three abstractions: a clock with a cancellable delay, an HTTP transport that returns an
 * AuthHttpResponse, and a refresh-token store read and written per application client id, with a
 * Clear that takes no id.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace TelraRix
{
    public interface IAuthClock
    {
        DateTimeOffset UtcNow { get; }
        void Delay(TimeSpan wait, CancellationToken token);
    }

    public interface IAuthHttpTransport
    {
        AuthHttpResponse Send(string method, Uri uri, string contentType, byte[] body, IDictionary<string, string> headers, CancellationToken token);
    }

    public interface IMicrosoftTokenStore
    {
        string ReadRefreshToken(string applicationClientId);
        void WriteRefreshToken(string applicationClientId, string refreshToken);
        void Clear();
    }
}
