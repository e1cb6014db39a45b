/*
 * Converts the WebRequestMethod enum into the two forms HTTP code needs: the DotNetOpenAuth
 * HttpDeliveryMethods value used by its messaging layer, and the upper-case verb string. Both
 * switches cover the same six members (Get, Head, Post, Put, Patch and Delete) and throw a plain
 * Exception for any other value, so a new enum member needs a case in each.
 */
namespace miriDor.Settings
{
    using System;
    using DotNetOpenAuth.Messaging;
    internal static class WebRequestMethodExtensions
    {
        public static HttpDeliveryMethods ToHttpDeliveryMethod(this WebRequestMethod method)
        {
            switch (method)
            {
                case WebRequestMethod.Get:
                    return HttpDeliveryMethods.GetRequest;
                case WebRequestMethod.Head:
                    return HttpDeliveryMethods.HeadRequest;
                case WebRequestMethod.Post:
                    return HttpDeliveryMethods.PostRequest;
                case WebRequestMethod.Put:
                    return HttpDeliveryMethods.PutRequest;
                case WebRequestMethod.Patch:
                    return HttpDeliveryMethods.PatchRequest;
                case WebRequestMethod.Delete:
                    return HttpDeliveryMethods.DeleteRequest;
                default:
                    // Also reached by integers cast to the enum that match no named member.
                    throw new Exception("Not supported WebRequestMethod method..");
            }
        }

        /// <summary>
        /// Verbs are returned in upper case as HTTP expects; the case order differs from the method
        /// above, but the mapping covers the same members.
        /// </summary>
        public static string ToHttpRequestMethod(this WebRequestMethod method)
        {
            switch (method)
            {
                case WebRequestMethod.Get:
                    return "GET";
                case WebRequestMethod.Head:
                    return "HEAD";
                case WebRequestMethod.Post:
                    return "POST";
                case WebRequestMethod.Put:
                    return "PUT";
                case WebRequestMethod.Delete:
                    return "DELETE";
                case WebRequestMethod.Patch:
                    return "PATCH";
                default:
                    throw new Exception("Not supported WebRequestMethod method..");
            }
        }
    }
}
