using System;
using System.Net.Mail;
using miriDor.Controller.API.Exceptions;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;

namespace miriDor.Utilities
{
    /// <summary>
    /// Preconditions of API calls. Each check throws an APIException with the given message when
    /// it fails, so the message reaches the calling script.
    /// </summary>
    static class APIRequires
    {
        public static void NotNull(object value, string message)
        {
            if (value == null)
                throw new APIException(message);
        }

        public static void NotNullOrEmpty(string value, string message)
        {
            if (string.IsNullOrEmpty(value))
                throw new APIException(message);
        }

        /// <summary>
        /// Hides object.Equals on purpose: APIRequires.Equals(expected, actual, message).
        /// </summary>
        public static void Equals(int expected, int actual, string message)
        {
            if (expected != actual)
                throw new APIException(message);
        }

        /// <summary>
        /// The value must be greater than the bound.
        /// </summary>
        public static void Greater(long bound, long value, string message)
        {
            if (!(value > bound))
                throw new APIException(message);
        }

        /// <summary>
        /// The value must be greater than or equal to the bound.
        /// </summary>
        public static void GreaterEquals(int bound, int value, string message)
        {
            if (!(value >= bound))
                throw new APIException(message);
        }

        /// <summary>
        /// The value must be lower than or equal to the bound.
        /// </summary>
        public static void LowerEquals(int bound, int value, string message)
        {
            if (!(value <= bound))
                throw new APIException(message);
        }

        /// <summary>
        /// An absolute http, https or ftp URL.
        /// </summary>
        public static void ValidUrl(string url, string message)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeFtp))
                throw new APIException(message);
        }

        public static void ValidEmailAddress(string email, string message)
        {
            try
            {
                var address = new MailAddress(email);
                if (address.Address != email.Trim())
                    throw new APIException(message);
            }
            catch (FormatException)
            {
                throw new APIException(message);
            }
            catch (ArgumentException)
            {
                throw new APIException(message);
            }
        }

        /// <summary>
        /// The contact must exist for the given app.
        /// </summary>
        public static void ValidContactId(IDataContext context, string appNamespace, string contactId, string message)
        {
            if (string.IsNullOrEmpty(contactId)
                || context.Fetch<Contact>(c => c.appNamespace == appNamespace && c.contactId == contactId).Count == 0)
                throw new APIException(message);
        }
    }
}
