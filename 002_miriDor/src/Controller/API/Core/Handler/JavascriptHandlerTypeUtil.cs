/*
 * Builds lookup tables from a runtime type to its handler or custom mapper, checking each entry
 * while indexing it. A handler is keyed by the generic argument of its direct base class, which
 * must be one of three generic handler bases. A mapper is keyed by the MappedType of its single
 * CustomMapperAttribute. An invalid entry, or two entries for the same type, throws
 * MetadataException, so a table is either fully built or not returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Controller.API.Exceptions;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Annotations;

namespace miriDor.Controller.API.Core.Handler
{
    class JavascriptHandlerTypeUtil
    {
        public static Dictionary<Type, JavascriptHandler> GetEntityHandlerDictionary(List<JavascriptHandler> entityHandler)
        {
            Dictionary<Type, JavascriptHandler> result = new Dictionary<Type, JavascriptHandler>();

            // Validate handlers
            foreach (JavascriptHandler handler in entityHandler)
            {
                // Only the immediate base class is examined, so a handler that derives from a
                // subclass of a generic handler base is rejected.
                Type type = handler.GetType().BaseType;


                // GetGenericTypeDefinition throws InvalidOperationException when the base class is
                // not generic, so such a handler fails with that exception before this check can
                // raise MetadataException.
                if(type.GetGenericTypeDefinition() != typeof(JavascriptEntityHandler<>)
                    && type.GetGenericTypeDefinition() != typeof(JavascriptObjectHandler<>)
                    && type.GetGenericTypeDefinition() != typeof(JavascriptOutlookObjectHandler<>))
                {
                    throw new MetadataException(typeof(JavascriptEntityHandler<>), handler.GetType(), "Entity handler must inherit from JavascriptEntityHandler<T> or JavascriptObjectHandler<T>!");
                }

                // The key is the base class's single type argument; for example, a base of
                // JavascriptObjectHandler<string> gives the key typeof(string). The key is the
                // same whichever of the three bases is used, so an entity handler and an object
                // handler for one type collide.
                if (result.ContainsKey(type.GetGenericArguments()[0]))
                {
                    throw new MetadataException(typeof(JavascriptEntityHandler<>), handler.GetType(), "More than one entity handler was loaded for given type");                    
                }
                result.Add(type.GetGenericArguments()[0], handler);
            }
            return result;
        }

        public static Dictionary<Type, ICustomObjectMapper> GetCustomMapperDictionary(List<ICustomObjectMapper> customMapper)
        {
            Dictionary<Type, ICustomObjectMapper> result = new Dictionary<Type, ICustomObjectMapper>();

            // Validate handlers
            foreach (ICustomObjectMapper mapper in customMapper)
            {
                Type type = mapper.GetType();

                // Inherited attributes are included, so an attribute declared on a base mapper
                // class also counts for its subclasses.
                var atts = type.GetCustomAttributes(typeof(CustomMapperAttribute), true);

                // Exactly one attribute is required; a class with none, or with more than one, is
                // rejected.
                if (atts == null || atts.Length != 1)
                {
                    throw new MetadataException(typeof(CustomMapperAttribute), type, "Custom mapper must use attribute CustomMappper on class level!");
                }

                CustomMapperAttribute att = atts[0] as CustomMapperAttribute;

                // Two mappers claiming the same MappedType throw, so each type resolves to exactly
                // one mapper.
                if (result.ContainsKey(att.MappedType))
                {
                    throw new MetadataException(typeof(CustomMapperAttribute), type, "More than one custom mapper was loaded for given type");
                }
                result.Add(att.MappedType, mapper);
            }

            return result;
        }

    }
}
