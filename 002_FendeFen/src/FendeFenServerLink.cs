using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FendeFen
{
    /// <summary>
    /// A failure talking to the FendeFen server, worded so the user can act on it.
    /// </summary>
    public class FendeFenServerException : Exception
    {
        /// <summary>True when the server could not be reached at all, as opposed
        /// to answering with something that is not FendeFen or rejecting us.</summary>
        public bool IsOffline { get; private set; }

        public FendeFenServerException(string message, bool isOffline, Exception inner = null)
            : base(message, inner) { IsOffline = isOffline; }
    }

    public static class FendeFenServerLink
    {
        // How long a network failure is remembered before the server is tried again.
        const int BackoffSeconds = 20;

        static readonly object Gate = new object();
        /// <summary>
        /// MinValue means no failure is remembered, so IsKnownOffline is false from the start.
        /// </summary>
        static DateTime _unreachableUntil = DateTime.MinValue;

        /// <summary>True while a recent attempt at the server failed at the
        /// network level and the backoff has not yet run out.</summary>
        public static bool IsKnownOffline
        {
            // Kept under the lock because calls may record failures from other threads while the
            // panel reads this.
            get { lock (Gate) return DateTime.UtcNow < _unreachableUntil; }
        }

        public static void NoteReachable()
        {
            lock (Gate) _unreachableUntil = DateTime.MinValue;
        }

        public static void NoteUnreachable()
        {
            lock (Gate) _unreachableUntil = DateTime.UtcNow.AddSeconds(BackoffSeconds);
        }

        /// <summary>Forgets the last failure, so the next call tries again now.</summary>
        public static void Retry()
        {
            NoteReachable();
        }

        /// <summary>Where the server is being sought, for the messages that have
        /// to name it.</summary>
        public static string Where(FendeFenOdvjetnikRibbon ribbon)
        {
            return ribbon != null && !string.IsNullOrEmpty(ribbon._odoo_url)
                 ? ribbon._odoo_url
                 : "the configured address";
        }

        public static string OfflineMessage(FendeFenOdvjetnikRibbon ribbon)
        {
            return "Cannot reach the FendeFen server at " + Where(ribbon) + ".";
        }

        /// <summary>Turns whatever the wire handed back into something a lawyer can use.</summary>
        public static FendeFenServerException Interpret(Exception error, FendeFenOdvjetnikRibbon ribbon, string method)
        {
            Exception inner = Unwrap(error);
            // These mean the connection itself failed, so the backoff starts and later calls fail
            // fast without touching the network.
            if (inner is SocketException || inner is System.Net.WebException
                || inner is HttpRequestException)
            {
                NoteUnreachable();
                return new FendeFenServerException(OfflineMessage(ribbon), true, error);
            }
            // A timeout counts as offline too, so a slow server is not hit again for
            // BackoffSeconds.
            if (inner is TaskCanceledException || inner is TimeoutException)
            {
                NoteUnreachable();
                return new FendeFenServerException(
                    "The FendeFen server at " + Where(ribbon) + " did not answer in time.",
                    true, error);
            }
            // A NullReferenceException or a JsonReaderException means something
            // other than the server answered, such as an HTML page. It was reached, so this
            // is not offline and starts no backoff.
            if (inner is NullReferenceException || inner is Newtonsoft.Json.JsonReaderException)
            {
                NoteReachable();
                return new FendeFenServerException(
                    Where(ribbon) + " answered, but not as an FendeFen server. "
                        + "Check the server address in the add-in configuration.",
                    false, error);
            }
            // Only this path leaves the backoff untouched: the server answered and refused, so the
            // next call may go through.
            return new FendeFenServerException(
                "The FendeFen server rejected " + method + ": " + inner.Message, false, error);
        }

        /// <summary>
        /// Runs the call and records whether the server was reached. Fails at once
        /// when no address is configured or the server is known to be offline.
        /// </summary>
        public static T Guard<T>(FendeFenOdvjetnikRibbon ribbon, string method, Func<T> work)
        {
            if (ribbon == null || string.IsNullOrEmpty(ribbon._odoo_url))
                throw new FendeFenServerException(
                    "The FendeFen connection is not configured - set it in the add-in configuration.",
                    false);
            // While the backoff runs, this throws before any work, so the user gets the offline
            // message at once.
            if (IsKnownOffline)
                throw new FendeFenServerException(OfflineMessage(ribbon), true);

            T result;
            try
            {
                result = work();
            }
            catch (Exception error)
            {
                // Every failure, whatever its type, leaves here as a FendeFenServerException, so
                // callers only need to catch that one type.
                throw Interpret(error, ribbon, method);
            }
            // Reached only when work returned, which ends any backoff left from an earlier
            // failure.
            NoteReachable();
            return result;
        }

        /// <summary>Peels off the wrapping exceptions to reach the underlying failure.</summary>
        public static Exception Unwrap(Exception error)
        {
            // Aggregates are peeled first, then HTTP and reflection wrappers, so a socket error
            // inside a task inside an HttpRequestException is still found.
            while (error is AggregateException && error.InnerException != null)
                error = error.InnerException;
            while ((error is HttpRequestException || error is System.Reflection.TargetInvocationException)
                    && error.InnerException != null)
                error = error.InnerException;
            // Guarantees callers a non-null exception even when given null.
            return error ?? new Exception("unknown error");
        }
    }
}
