/*
 * Reflection helpers read NeedsAuthorizationAttribute off EventType enum members to tell whether
 * an event type needs authorization and, if it does, to return that attribute as its
 * IAuthorization. The file also declares an exception for event metadata errors and a plain
 * argument holder that returns its array as stored.
 */
using System;
using System.Reflection;
using miriDor.Settings;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Annotations;
using DotNetOpenAuth.OAuth.ChannelElements;

namespace miriDor.Event.Core
{
    public static class EventTypeExtensions
    {
        public static bool NeedsAuthorization(this EventType type)
        {
            Type enumType = typeof(EventType);
            // Enum.GetName returns null for a value with no named member, and GetMember then
            // throws ArgumentNullException.
            MemberInfo memInfo = enumType.GetMember(Enum.GetName(enumType, type))[0];
            object[] attrs = memInfo.GetCustomAttributes(typeof(NeedsAuthorizationAttribute), false);

            if (attrs.Length > 0)
                return true;

            return false;
        }

        public static IAuthorization GetAuthorization(this EventType type)
        {
            Type enumType = typeof(EventType);
            MemberInfo memInfo = enumType.GetMember(Enum.GetName(enumType, type))[0];
            object[] attrs = memInfo.GetCustomAttributes(typeof(NeedsAuthorizationAttribute), false);

            // Only the first matching attribute is returned; inherited attributes are not
            // searched.
            if (attrs.Length > 0)
                return attrs[0] as NeedsAuthorizationAttribute;

            return null;
        }
    }

    class EventMetadataException : Exception
    {
        public EventMetadataException(string message) : base(message)
        { 
            
        }
    }

    /// <summary>
    /// Hands back the Arguments array itself, so callers share and can change it.
    /// </summary>
    internal class SimpleEventArguments : IEventArguments
    {
        public object[] Arguments { get; set; }

        public object[] GetArguments()
        {
            return Arguments;
        }
    }
}
