/*
 * Json.NET contract resolver that omits any property whose single VisibilityAttribute is not
 * available for the filter given at construction. Members without that attribute serialize as
 * usual.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;
using miriDor.Model.Annotations;
using miriDor.Utilities;
using miriDor.Model.Exceptions;

namespace miriDor.Model.EntityCore
{
    class FilterVisibilityContractResolver : DefaultContractResolver
    {

        Visibility filter;

        public FilterVisibilityContractResolver(Visibility filterFor)
        {
            filter = filterFor;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {

            var prop = base.CreateProperty(member, memberSerialization);

            var attrs = member.GetCustomAttributes(typeof(VisibilityAttribute), false);
            if (attrs.Length == 0)
                return prop;

            // Two or more Visibility attributes on one member are rejected with a
            // MetadataException.
            if (attrs.Length > 1)
                throw new MetadataException(typeof(VisibilityAttribute), member.ReflectedType, MetadataExceptionType.AttributeIsNoArray);

            var visAttr = (VisibilityAttribute)attrs[0];

            // A ShouldSerialize that returns false keeps the property out of the JSON for every
            // instance, while leaving it in the contract.
            if (!visAttr.IsAvailableFor(filter))
                prop.ShouldSerialize = instance =>
                {
                    return false;
                };

            return prop;
        }

    }

}
