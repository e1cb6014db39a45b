/*
 * Converts values in both directions between CEF V8 JavaScript values and .NET objects.
 * GetNativeObject matches a script value against an expected .NET type in a fixed order: a custom
 * mapper registered for that exact type, then arrays (element by element), then objects (a string
 * dictionary, or an Entity or PlainObject filled property by property), then primitives through
 * GetNativePrimitive and Convert.ChangeType. GetCefV8Value goes the other way and turns
 * dictionaries, enumerables and Entity or PlainObject instances into V8 objects. Each such object
 * gets a prototype built from registered templates, its assembly-qualified type name and, for
 * tracked types, a registry id, so a later GetNativeObject can recover the type and the same
 * instance. Visibility, prototype and tracking lookups are cached per property or type and reused
 * across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CefGlue;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.Annotations;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;
using miriDor.Model.ApiEntities;
using miriDor.Controller.API.Annotations;

namespace miriDor.Controller.API.Core.Mapping
{
    internal class NativeObjectMapper : IJavascriptObjectMapper
    {
        /// <summary>
        /// Templates keyed by entity type. HasPrototype also stores a base type's template under
        /// each derived type it resolves, so later lookups hit directly.
        /// </summary>
        Dictionary<Type, JavascriptPrototypeTemplate> prototypeTemplates;
        /// <summary>
        /// Built V8 prototype objects per type. An entry is rebuilt when it is missing or its
        /// IsValid reports false.
        /// </summary>
        Dictionary<Type, CefV8Value> entityPrototypes;
        /// <summary>
        /// Mappers keyed by the exact type they handle. Lookups use the expected or runtime type as
        /// is, so a subclass of a handled type does not reach the mapper.
        /// </summary>
        Dictionary<Type, ICustomObjectMapper> customMapper;
        ITrackedObjectRegistry trackedObjectRegistry;
        IJavascriptContext javascriptContext;
        /// <summary>
        /// Cached IsJavascriptVisible results, keyed by module name concatenated with the
        /// property's metadata token.
        /// </summary>
        Dictionary<string, bool> javascriptVisibility;

        /// <summary>
        /// Property written onto script objects of tracked types, holding the id returned by the
        /// registry.
        /// </summary>
        private const string TrackedInstanceKey = "__tracked_native_id";
        /// <summary>
        /// Property holding the assembly-qualified .NET type name. GetCefV8Value writes it and
        /// GetNativeObject reads it back to choose the concrete type.
        /// </summary>
        private const string EntityTypeKey = "__entity_type";
        public IJavascriptContext Context { get { return javascriptContext; } }

        public NativeObjectMapper(List<ICustomObjectMapper> customMapper, ITrackedObjectRegistry registry)
		{
            trackedObjectRegistry = registry;
            this.customMapper = JavascriptHandlerTypeUtil.GetCustomMapperDictionary(customMapper);
            javascriptVisibility = new Dictionary<string, bool>();
            entityPrototypes = new Dictionary<Type, CefV8Value>();
            prototypeTemplates = new Dictionary<Type, JavascriptPrototypeTemplate>();
            // Each custom mapper gets a back-reference to this core mapper so it can hand nested
            // values back for conversion.
            foreach (var c in customMapper)
                c.CoreMapper = this;
		}

        public void AddPrototypeTemplate(Type entityType, JavascriptPrototypeTemplate proto)
        {
            prototypeTemplates[entityType] = proto;
        }

		/// <summary>
		/// The overloads fill in the app namespace from ctx and the current V8 context, then wrap
		/// the function in a JavascriptFunction bound to this mapper.
		/// </summary>
		public IJavascriptExecutable CreateJavascriptFunction(CefV8Value cefFunction, IJavascriptContext ctx)
		{
            return CreateJavascriptFunction(ctx.CurrentAppNamespace, cefFunction, ctx);
		}

        public IJavascriptExecutable CreateJavascriptFunction(string appNamespace, CefV8Value cefFunction, IJavascriptContext ctx)
		{
            return CreateJavascriptFunction(appNamespace, CefV8Context.GetCurrentContext(), cefFunction, ctx);
		}

        public IJavascriptExecutable CreateJavascriptFunction(string appNamespace, CefV8Context functionContext, CefV8Value cefFunction, IJavascriptContext ctx)
        {
            return new JavascriptFunction(appNamespace, ctx, functionContext, cefFunction, this);
        }

        /// <summary>
        /// Null or undefined input, or a null expected type, yields null. A CefV8Value target gets
        /// the raw value back unchanged.
        /// </summary>
        public object GetNativeObject(CefV8Value javascriptValue, Type expectedType, IDataContext entityDataContext, IJavascriptContext ctx)
		{
            if (!IsSupportedNativeConversion(javascriptValue) || expectedType == null)
                return null;

            if (expectedType == typeof(CefV8Value))
                return javascriptValue;

            if (customMapper.ContainsKey(expectedType))
                return customMapper[expectedType].GetNativeObject(javascriptValue, expectedType, entityDataContext, ctx);

            if (javascriptValue.IsArray && expectedType.IsArray)
            {
                // The array is sized from the script array's length and each element is converted
                // recursively. A converted value not assignable to the element type is skipped,
                // leaving that slot at its default (null or zero).
                var res = Activator.CreateInstance(expectedType, new object[] { javascriptValue.GetArrayLength() }) as Array;
                var elementType = expectedType.GetElementType();
                for (int i = 0; i < res.Length; i++)
                {
                    var value = GetNativeObject(javascriptValue.GetValue(i), elementType, entityDataContext, ctx);
                    if (value == null || elementType.IsAssignableFrom(value.GetType()))
                        res.SetValue(value, i);
                }

                return res;
            }
            else if (javascriptValue.IsArray && !expectedType.IsArray)
                return null; // can not map an array to a non array property

            // V8 dates count as objects, so they are excluded here and fall through to the
            // primitive branch.
            if (javascriptValue.IsObject && !javascriptValue.IsDate)
            {
                // Only the exact type Dictionary<string, string> takes this path, and each value
                // is read with GetStringValue.
                if (expectedType == typeof(Dictionary<string, string>))
                {
                    var thisDic = new Dictionary<string, string>();

                    foreach (var key in javascriptValue.GetKeys().AsEnumerable())
                        thisDic.Add(key, javascriptValue.GetValue(key).GetStringValue());

                    return thisDic;
                }
                else
                {
                    // When the object carries a type name, Type.GetType is called with
                    // throwOnError true, so an unknown name throws. The named type must be
                    // assignable to the expected type and derive from Entity or PlainObject;
                    // without a name, the expected type is used.
                    var entityTypeValue = javascriptValue.GetValue(EntityTypeKey);

                    Type actualType;
                    if (IsSupportedNativeConversion(entityTypeValue))
                    {
                        var actualTypeName = entityTypeValue.GetStringValue();
                        actualType = Type.GetType(actualTypeName, true);

                        if (!expectedType.IsAssignableFrom(actualType)
                            || !(typeof(Entity).IsAssignableFrom(actualType) || typeof(PlainObject).IsAssignableFrom(actualType)))
                            throw new Exception("Conversion of type " + actualType.Name + " to " + expectedType.Name + " not supported. Please inherit from PlainObject or Entity!");
                    }
                    else actualType = expectedType;

                    object result;
                    bool mapFromCefValue = true;

                    // Tracked types resolve to the already registered instance by id instead of
                    // creating a new one. ShouldNotBeMapped reads the cache that
                    // HasTrackedInstances has just filled, and when it is set the instance is
                    // returned without copying script values onto it.
                    if (actualType.HasTrackedInstances())
                    {
                        result = GetTrackedObject(javascriptValue);

                        // prevent mapping an existing object
                        if (actualType.ShouldNotBeMapped())
                            mapFromCefValue = false;
                    }
                    else            
                        result = Activator.CreateInstance(actualType);


                    if (mapFromCefValue)
                        MapCefV8ValueToEntity(result, javascriptValue, actualType, entityDataContext, ctx);

                    return result;
                }
            }
            else
            {
                // Enums are rebuilt from the number with Enum.ToObject. Other values are converted
                // to the underlying type of a Nullable: for example, script 3 with expected type
                // int? becomes int 3.
                var primValue = GetNativePrimitive(javascriptValue);
                if (expectedType.BaseType == typeof(Enum))
                    return Enum.ToObject(expectedType, primValue);
                           
                return Convert.ChangeType(primValue, Nullable.GetUnderlyingType(expectedType) ?? expectedType);
            }
		}

        /// <summary>
        /// The id must be a string stored under the tracked key. An object without one, such as a
        /// literal built in script, throws instead of being resolved.
        /// </summary>
        private object GetTrackedObject(CefV8Value jsValue)
        {
            object result;
            var nativeObjectId = jsValue.GetValue(TrackedInstanceKey);
            if (IsSupportedNativeConversion(nativeObjectId) && nativeObjectId.IsString)
            {
                var id = nativeObjectId.GetStringValue();
                result = trackedObjectRegistry.GetObject(id);
            }
            else
                throw new Exception("ObjectMapper: Invalid use of tracked object. Please use original object for calling this handler!");

            return result;
        }

        /// <summary>
        /// Entities get the data context assigned before any property is filled. Types that are
        /// neither Entity nor PlainObject throw.
        /// </summary>
        private void MapCefV8ValueToEntity(object result, CefV8Value javascriptValue, Type resultType, IDataContext entityDataContext, IJavascriptContext ctx)
        {
            if (typeof(Entity).IsAssignableFrom(resultType))
            {
                var apiEntity = result as Entity;
                apiEntity.DataContext = entityDataContext;
            }
            else if (!typeof(PlainObject).IsAssignableFrom(resultType))
                throw new Exception("Conversion of type " + resultType.Name + " not supported. Please inherit from PlainObject or Entity!");


            // Each script key is matched to a public property by exact, case-sensitive name
            // through GetProperty. Keys with no matching property, hidden from script, or without
            // a public setter are ignored.
            foreach (var key in javascriptValue.GetKeys().AsEnumerable())
            {
                var property = resultType.GetProperty(key);
                if (property != null
                    && IsJavascriptVisible(property)
                    && property.GetSetMethod() != null)
                {
                    // AppOAuthRequest and NotificationPopupParam implement INativeHandler and so
                    // pass this check for their properties.
                    if (property.IsJavascriptNative() && !(result is INativeHandler))
                        throw new Exception("Target type " + property.PropertyType.AssemblyQualifiedName+ " is not allowed to handle native objects");

                    var convertedValue = GetNativeObject(javascriptValue.GetValue(key), property.PropertyType, entityDataContext, ctx);
                    // A null result leaves the property at its default value. Otherwise enums go
                    // through ToObject, functions and mapped objects are assigned as they are, and
                    // everything else is converted with ChangeType to the nullable-unwrapped
                    // property type.
                    if (convertedValue != null)
                    {
                        object finalValue;
                        if (property.PropertyType.BaseType == typeof(Enum))
                            finalValue = Enum.ToObject(property.PropertyType, convertedValue);
                        else
                        {
                            if (convertedValue is IJavascriptExecutable || convertedValue is Entity || convertedValue is PlainObject)
                                finalValue = convertedValue;
                            else
                                finalValue = Convert.ChangeType(convertedValue, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                        }
                        property.SetValue(result, finalValue, null);
                    }
                }
            }
        }

        /// <summary>
        /// Properties with no VisibilityAttribute, or with any count other than one, are treated as
        /// visible. Inherited attributes are not consulted because inherit is false.
        /// </summary>
        private bool IsJavascriptVisible(PropertyInfo prop)
        {
            var key = prop.Module.Name + prop.MetadataToken;
            if (!javascriptVisibility.ContainsKey(key))
            {
                var attributes = prop.GetCustomAttributes(typeof(VisibilityAttribute), false);
                if (attributes.Length != 1) // assume that no annotation equals (Generic.Visibility.None)
                    javascriptVisibility[key] = true;
                else
                    javascriptVisibility[key] = (attributes[0] as VisibilityAttribute).IsAvailableFor(Visibility.Javascript);
            }

            return javascriptVisibility[key];
        }

        /// <summary>
        /// Returns false for a C# null and for script null or undefined.
        /// </summary>
        private static bool IsSupportedNativeConversion(CefV8Value value)
        {
            if (value == null || value.IsNull || value.IsUndefined)
                return false;

            return true;
        }

        /// <summary>
        /// Non-date objects and functions give null. IsInt is tested before IsDouble, so whole
        /// numbers come back as int. Dates must arrive with Kind Utc or an exception is thrown.
        /// </summary>
        public object GetNativePrimitive(CefV8Value value)
        {
            if (value.IsNull || value.IsUndefined || value.IsFunction || (value.IsObject && !value.IsDate))
                return null;
            if (value.IsInt)
                return value.GetIntValue();
            if (value.IsDouble)
                return value.GetDoubleValue();
            if (value.IsBool)
                return value.GetBoolValue();
            if (value.IsDate)
            {
                if (value.GetDateValue().Kind != DateTimeKind.Utc)
                    throw new ChromeFuckedUpTheDateException();

                return value.GetDateValue();
            }
            if (value.IsString)
                return value.GetStringValue();

            return null;
        }

        /// <summary>
        /// The order matters. Null becomes script null, a CefV8Value passes through, and then the
        /// exact runtime type is looked up in the custom mappers. IDictionary is tested before
        /// IEnumerable because dictionaries are also enumerable, and strings are excluded so they
        /// reach the primitive path.
        /// </summary>
        public CefV8Value GetCefV8Value(object nativeObject)
        {
            if (nativeObject == null)
                return CefV8Value.CreateNull();

            if (nativeObject is CefV8Value)
                return (CefV8Value)nativeObject;

            var resultType = nativeObject.GetType();
            if (customMapper.ContainsKey(resultType))
                return customMapper[resultType].GetCefV8Value(nativeObject);

            if (nativeObject is IDictionary)
            {
                var obj = CefV8Value.CreateObject();
                var dictionary = nativeObject as IDictionary;
                foreach (var key in dictionary.Keys)
                {
                    // Keys become property names through ToString, and values are converted
                    // recursively.
                    obj.SetValue(key.ToString(), GetCefV8Value(dictionary[key]));
                }
                return obj;
            }

            if (nativeObject is IEnumerable && !(nativeObject is String))
            {
                var objList = nativeObject as IEnumerable;
                // Items are collected first because the enumerable's count is only known after
                // enumerating it, and CreateArray needs the length up front.
                var list = new List<CefV8Value>();

                foreach (var item in objList)
                {
                    list.Add(GetCefV8Value(item));
                }

                var array = CefV8Value.CreateArray(list.Count);

                for (int i = 0; i < list.Count; i++)
                {
                    array.SetValue(i, list[i]);
                }
                return array;
            }

            if (nativeObject is Entity || nativeObject is PlainObject)
            {
                var type = nativeObject.GetType();

                var result = CefV8Value.CreateObject();

                // The prototype is built once per type and reused while it is valid. Methods from
                // a base type are added only when that base type already has an entry in
                // entityPrototypes. The type's own template methods are set last, so they replace
                // base methods with the same name.
                if (HasPrototype(type))
                {
                    if (!entityPrototypes.ContainsKey(type) || !entityPrototypes[type].IsValid)
                    {
                        var entityTemplate = prototypeTemplates[type];
                        var prototype = CefV8Value.CreateObject();

                        var t = type;
                        while ((t = t.BaseType) != null)
                        {
                            if (entityPrototypes.ContainsKey(t))
                            {
                                var baseProto = prototypeTemplates[t];
                                foreach (var name in baseProto.MethodNames)
                                {
                                    prototype.SetValue(name, CefV8Value.CreateFunction(name, baseProto.Handler));
                                }
                            }
                        }

                        foreach (var name in entityTemplate.MethodNames)
                        {
                            prototype.SetValue(name, CefV8Value.CreateFunction(name, entityTemplate.Handler));
                        }

                        entityPrototypes[type] = prototype;
                    }

                    // Assigned as __proto__ so the template methods are inherited rather than
                    // appearing as the object's own keys.
                    result.SetValue("__proto__", entityPrototypes[type]);
                }

                // map all properties that are not excluded from javascript by annotation
                var properties = type.GetProperties().Where(prop => IsJavascriptVisible(prop));

                foreach (var prop in properties)
                {
                    var value = prop.GetValue(nativeObject, null);
                    result.SetValue(prop.Name, GetCefV8Value(value));
                }

                // The type name is set after the properties, so it overwrites any property that
                // happens to share the key.
                result.SetValue(EntityTypeKey, CefV8Value.CreateString(type.AssemblyQualifiedName));

                if (type.HasTrackedInstances())
                {
                    var key = trackedObjectRegistry.RegisterObject(nativeObject);
                    result.SetValue(TrackedInstanceKey, CefV8Value.CreateString(key));
                }
                return result;
            }

            return GetCefV8ValuePrimitive(nativeObject);
		}

        /// <summary>
        /// Walks base types until one has a template and caches that template under the derived
        /// type. For example, with B deriving from A and only A registered, HasPrototype(B) stores
        /// A's template under B and returns true.
        /// </summary>
        private bool HasPrototype(Type entityType)
        {
            if (prototypeTemplates.ContainsKey(entityType))
                return true;

            var t = entityType;
            while ((t = t.BaseType) != null)
            {
                if (prototypeTemplates.ContainsKey(t))
                {
                    prototypeTemplates[entityType] = prototypeTemplates[t];
                    return true;
                }
            }

            return false;
        }

        private CefV8Value GetCefV8ValuePrimitive(object primitive)
        {
            if (primitive == null)
                return CefV8Value.CreateNull();

            var resultType = primitive.GetType();

            // Enums are sent to script as their int value.
            if (primitive is Enum)
                return CefV8Value.CreateInt((int)Convert.ChangeType(primitive, typeof(int)));

            // The switch uses the type's short Name. Int16 and Byte are widened to int, and Int64
            // goes through Convert.ToInt32, which throws OverflowException outside the 32-bit
            // range. Types not listed, such as Single or Decimal, become script null.
            switch (resultType.Name)
            {
                case "String":
                    return CefV8Value.CreateString(primitive as string);
                case "Int16":
                    return CefV8Value.CreateInt(Convert.ToInt16(primitive));
                case "Int32":
                    var value = (int)primitive;
                    return CefV8Value.CreateInt(value);
                case "Int64":
                    return CefV8Value.CreateInt(Convert.ToInt32(primitive));
                case "Double":
                    return CefV8Value.CreateDouble((double)primitive);
                case "Char":
                    return CefV8Value.CreateString(((char)primitive).ToString());
                case "Byte":
                    return CefV8Value.CreateInt(Convert.ToInt32(primitive));
                case "Boolean":
                    return CefV8Value.CreateBool((bool)primitive);
                case "DateTime":
                    var d = (DateTime)primitive;
                    // An Unspecified Kind is rejected unless Ticks is 0, so default(DateTime)
                    // still passes through.
                    if (d.Kind == DateTimeKind.Unspecified)
                    {
                        if (((DateTime)primitive).Ticks > 0)
                            throw new YouFuckedUpTheDateException();
                    }

                    return CefV8Value.CreateDate((DateTime)primitive);
                default:
                    return CefV8Value.CreateNull();
            }
        }

    }

    /// <summary>
    /// Thrown when a DateTime with Unspecified Kind and nonzero ticks is sent to script.
    /// </summary>
    class YouFuckedUpTheDateException : Exception
    {
        public YouFuckedUpTheDateException() : base("Do NOT return dates without DateTime.Kind!!") {}
    }

    /// <summary>
    /// Thrown when a V8 date arrives with a Kind other than Utc.
    /// </summary>
    class ChromeFuckedUpTheDateException : Exception
    {
        public ChromeFuckedUpTheDateException() : base("Chrome did not give us an UTC date, that was unexpected oO") {}
    }

    /// <summary>
    /// Caches, per type, whether TrackedObjectAttribute is present (inherited lookups included) and
    /// its no-mapping flag. The cache is a static dictionary shared by every mapper instance.
    /// </summary>
    static class TypeExtensions
    {
        static Dictionary<Type, TypeTrackingInfo> trackedObjectBuffer = new Dictionary<Type, TypeTrackingInfo>();

        public static bool HasTrackedInstances(this Type type)
        {
            if (!trackedObjectBuffer.ContainsKey(type))
            {
                var attr = type.GetCustomAttributes(typeof(TrackedObjectAttribute), true);
                if (attr != null && attr.Length > 0)
                {
                    // Only the first attribute found is read. A strong-reference attribute on a
                    // type that does not implement ITrackedObject throws.
                    trackedObjectBuffer[type] = new TypeTrackingInfo() { Tracked = true, NoMapping = (attr[0] as TrackedObjectAttribute).NoJavascriptToNativeMapping };

                    if ((attr[0] as TrackedObjectAttribute).KeepsStrongReference && !typeof(ITrackedObject).IsAssignableFrom(type))
                        throw new Exception("MetadataException for TrackedObject of type " + type.FullName + " - does not implement ITrackedObject but is strong referenced!");
                }
                else
                    trackedObjectBuffer[type] = new TypeTrackingInfo() { Tracked = false };
            }

            return trackedObjectBuffer[type].Tracked;
        }

        /// <summary>
        /// Reads the cache without filling it, so HasTrackedInstances must already have run for the
        /// type; otherwise the lookup throws KeyNotFoundException.
        /// </summary>
        public static bool ShouldNotBeMapped(this Type type)
        {
            return trackedObjectBuffer[type].NoMapping;
        }

        class TypeTrackingInfo
        {
            public bool Tracked { get; set; }
            public bool NoMapping { get; set; }
        }
    }

}
