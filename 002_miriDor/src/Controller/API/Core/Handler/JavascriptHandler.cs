/*
 * Bridges JavaScript calls from a CEF V8 context to public C# methods marked with
 * JavascriptMethodAttribute. The constructor reflects over the concrete type once to collect
 * method metadata (parameters, required authorizations, execution mode) and event-binding
 * metadata. GetExtensionScript turns the same reflection into a JavaScript object whose functions
 * forward to native functions of the same name, and Execute serves each such call. Execute either
 * registers an event callback for the "on" call or opens a fresh data context, checks the method
 * and the calling app's authorizations, converts the arguments, binds the calling object for
 * object handlers, invokes the method and converts the result. Failures are answered through the
 * exception out value or logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Reflection;
using CefGlue;
using Ninject;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Exceptions;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Authorizations;
using miriDor.Utilities.Logging;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Core.Event;
using miriDor.Model.DataProvider;
using miriDor.Model;
using miriDor.Settings;

namespace miriDor.Controller.API.Core.Handler
{
    /// <summary>
    /// Generic JavascriptHandler base for implementing handler for specific java script requests.
    /// </summary>
    internal abstract class JavascriptHandler : CefV8Handler
    {
        public const int ItemsPerPage = 20;

        /// <summary>
        /// Name of the event-registration call; Execute handles it before any method lookup, and
        /// the extension script exposes it as "on" when the handler declares events.
        /// </summary>
        public const string EventHandlerBaseName = "on";

        /// <summary>
        /// Converts CefV8Value arguments to CLR objects and results back to CefV8Value.
        /// </summary>
        [Inject]
        public IJavascriptObjectMapper ObjectMapper { get; set; }

        [Inject, MainProvider]
        public IDataProvider DataProvider { get; set; }

        /// <summary>
        /// Reassigned in every Execute call to a new context that the using block disposes, so
        /// after a call it refers to a disposed context.
        /// </summary>
        public IDataContext DataContext { get; set; }

        [Inject]
        public UserParameters UserParameters { get; set; }

        /// <summary>
        /// The controller that executed the current javascript binding.
        /// </summary>
        public JavascriptEngine Controller { get; set; }

        /// <summary>
        /// Gets the API path of this instance, e.g. Io.velveto.mail.
        /// </summary>
        public string APIPath { get; private set; }

        /// <summary>
        /// Gets the level of the API path.
        /// </summary>
        public int APILevel { get; private set; }

        /// <summary>
        /// Static, so it is shared by every handler; together with the DEVELOPER client branch
        /// setting it makes Execute evaluate the console command-line API before each call,
        /// discarding the result.
        /// </summary>
        public static bool ConsoleMode { get; set; }

        /// <summary>
        /// Dictionary of information about "JavascriptMethod"-bindings in this instance.
        /// </summary>
        public Dictionary<string, JavascriptMethodMetadata> MethodMetadata { get; set; }

        /// <summary>
        /// Keyed by the event name from EventBindingAttribute; only these keys are accepted by the
        /// "on" call.
        /// </summary>
        public Dictionary<string, EventCallbackMetadata> CallbackMetadata { get; set; }

        /// <summary>
        /// Callers must first make sure CurrentApp is Authorizable, as GetCallingAppAuthorization
        /// does, because the as-cast otherwise yields null.
        /// </summary>
        protected IEnumerable<IAuthorization> CallingAppAuthorizations { get { return (Controller.CurrentApp as Authorizable).GetAuthorizations(); } }

        /// <summary>
        /// Does all reflection once per instance so that Execute only looks metadata up by name.
        /// </summary>
        public JavascriptHandler()
        {
            // Handlers that are not object handlers must carry JavascriptBindingAttribute; its
            // name becomes APIPath and the count of dots becomes APILevel, so "a.b.c" gives level
            // 2 and "a" gives 0.
            if( !IsObjectHandler() )
            {
                var type = this.GetType();
                if( type.IsDefined( typeof( JavascriptBindingAttribute ), false ) )
                {
                    APIPath = GetAPIPath();
                    APILevel = APIPath.Count( c => c == '.' );
                }
                else
                    throw new MetadataException( typeof( JavascriptBindingAttribute ), type, "Static handler must define property JavascriptBinding!" );
            }


            // Find metadata for JavascriptMethod-binding
            var thisType = this.GetType();
            // GetMethods without flags returns only public methods, and only those with exactly
            // one directly declared JavascriptMethodAttribute qualify.
            var methodInfos =
                from method in thisType.GetMethods()
                let attr = method.GetCustomAttributes( typeof( JavascriptMethodAttribute ), false )
                where attr.Length == 1
                select method;

            MethodMetadata = new Dictionary<string, JavascriptMethodMetadata>();
            foreach( var methodInfo in methodInfos )
            {
                var info = methodInfo.GetCustomAttributes( typeof( JavascriptMethodAttribute ), false )[ 0 ] as JavascriptMethodAttribute;
                var auth = methodInfo.GetCustomAttributes( typeof( NeedsAuthorizationAttribute ), false );
                // Every NeedsAuthorizationAttribute on the method is kept; Execute requires all of
                // them to be met.
                var authCredentials = new IAuthorization[ auth.Length ];
                for( int i = 0; i < authCredentials.Length; i++ )
                    authCredentials[ i ] = auth[ i ] as IAuthorization;

                // Keyed by the attribute's MethodName, not the C# name; two methods with the same
                // MethodName make Add throw and fail construction.
                MethodMetadata.Add( info.MethodName, new JavascriptMethodMetadata()
                {
                    MethodInfo = methodInfo,
                    MethodParameter = methodInfo.GetParameters(),
                    ReturnParameter = methodInfo.ReturnParameter,
                    RequiredAuthorization = authCredentials,
                    MethodExecution = info.MethodExecution
                } );
            }

            // Find meta data for callbacks
            var callbackAttributes = thisType.GetCustomAttributes( typeof( EventBindingAttribute ), true );

            // Event bindings are read with inherit true, so bindings declared on base classes
            // count; a repeated event name makes Add throw.
            CallbackMetadata = new Dictionary<string, EventCallbackMetadata>();
            foreach( var attribute in callbackAttributes )
            {
                var eventBinding = attribute as EventBindingAttribute;
                CallbackMetadata.Add( eventBinding.EventName, new EventCallbackMetadata()
                {
                    ArgumentMapper = eventBinding.ArgumentMapper,
                    CallbackResolver = eventBinding.CallbackResolver,
                    EventType = eventBinding.EventType
                } );
            }

        }

        /// <summary>
        /// Provides default execution flow for all chrome calls against this handler.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="obj"></param>
        /// <param name="arguments"></param>
        /// <param name="returnValue"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        protected override bool Execute( string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception )
        {
            try
            {
                // The evaluated value and any exception from Eval are not used further.
                if (ConsoleMode && miriDor.Properties.Settings.Default.clientBranch == "DEVELOPER")
                {
                    CefV8Value consoleApi;
                    CefV8Exception ex;
                    CefV8Context.GetCurrentContext().Eval("window.console._commandLineAPI", out consoleApi, out ex);
                }
                #region Event handling
                // Expects exactly (string eventName, function callback) and an event name declared
                // in CallbackMetadata; any other shape throws APIException, which the catch below
                // logs as an app error.
                if (name.Equals(EventHandlerBaseName))
                {
                    if (arguments == null || arguments.Length != 2 || !arguments[0].IsString || !arguments[1].IsFunction)
                    {
                        throw new APIException("Illegal call of event registration method (name, function)!");
                    }

                    var eventName = arguments[0].GetStringValue();
                    if (!CallbackMetadata.ContainsKey(eventName))
                    {
                        throw new APIException("Illegal event name, " + eventName + " is not supported by this handler!");
                    }

                    // The callback is not registered here: the lambda passed to the container
                    // registers arguments[1] with the current app for the event's type when it is
                    // invoked with its req value, and the container itself is returned to the
                    // script.
                    var container = RequireFactory.CreateRequireContainer(Controller.CurrentContext, (req) =>
                    {
                        Trace.WriteLine("Adding event handler with req: " + req);
                        var metadata = CallbackMetadata[eventName];
                        Controller.CurrentApp.RegisterCallback(metadata.EventType, req, arguments[1], metadata.CallbackResolver, metadata.ArgumentMapper, Controller.CurrentContext);
                    });
                    
                    returnValue = ObjectMapper.GetCefV8Value(container);
                    exception = null;
                    return true;
                }
                #endregion

                //Creating a new IDataContext per JS-Call - must be disposed at the end, we can't ensure it otherwise
                using (DataContext = DataProvider.CreateDataContext(false, "velveto"))
                {
                    #region Security checks
                    // Check if method is defined
                    if (!MethodMetadata.ContainsKey(name))
                    {
                        // An unknown method is answered through the exception out value with true,
                        // so the script receives an error without anything being logged.
                        returnValue = null;
                        exception = "LoadApps " + APIPath + "." + name + " does not exist!";
                        return true; //Execute method to get error response
                    }

                    var method = MethodMetadata[name];

                    // Check if method can be executed by calling app
                    if (method.RequiresAuthorization)
                    {
                        // Methods needing authorization require a current app that is Authorizable
                        // and holds every required authorization; each failure returns its own
                        // message.
                        if (Controller.CurrentApp == null)
                        {
                            returnValue = null;
                            exception = APIPath + "." + name + " requires a authorization context for execution!";
                            return true;
                        }

                        if (!(Controller.CurrentApp is Authorizable))
                        {
                            returnValue = null;
                            exception = APIPath + "." + name + " requires authorization but app is not authorizable!";
                            return true;
                        }

                        var appAuthorizations = (Controller.CurrentApp as Authorizable).GetAuthorizations();

                        // See CheckAuthorization for how modes are matched.
                        if (!CheckAuthorization(method.RequiredAuthorization, appAuthorizations))
                        {
                            returnValue = null;
                            exception = APIPath + "." + name + " requires more authorization than the current app has assigned!";
                            return true;
                        }
                    }
                    #endregion

                    #region Marshalling arguments
                    // Marshaling
                    object[] parameters = null;
                    // With null arguments, parameters stays null and Invoke is called with no
                    // arguments.
                    if (arguments != null)
                    {
                        // More JavaScript arguments than C# parameters are rejected; fewer are
                        // allowed and the rest are filled below.
                        if (arguments.Length > method.MethodParameter.Length)
                        {
                            returnValue = null;
                            exception = "Execute " + APIPath + "." + name + " with more parameters than expected!";
                            return true;
                        }
                        // Convert arguments
                        parameters = new object[method.MethodParameter.Length];
                        int i = 0;

                        foreach (var argument in arguments)
                        {
                            var parameter = method.MethodParameter[i];
                            // Parameters of raw JavaScript types are accepted only by handlers
                            // implementing INativeHandler.
                            if (!(this is INativeHandler) && parameter.IsJavascriptNative())
                            {
                                returnValue = null;
                                exception = "Only native handlers are allowed to use native javascript objects!";
                                return true;
                            }

                            // Each argument is converted to its declared parameter type using the
                            // per-call DataContext, so entities created here belong to the context
                            // disposed after the call.
                            parameters[i] = ObjectMapper.GetNativeObject(argument, parameter.ParameterType, DataContext, Controller.CurrentContext);
                            i++;
                        }

                        if (arguments.Length < method.MethodParameter.Length)
                        {
                            // Example: a method with three parameters called with one argument
                            // gets Type.Missing at indexes 1 and 2, which Invoke replaces with the
                            // default values of optional parameters.
                            for (int j = i; j < method.MethodParameter.Length; j++)
                            {
                                parameters[j] = System.Type.Missing;
                            }
                        }
                    }
                    #endregion

                    //invoke tricks
                    if (this.IsObjectHandler())
                    {
                        // For object handlers, the JavaScript receiver obj is converted to the
                        // handler's type argument and stored in CallingObject, where
                        // GetCallerObject reads it during the call.
                        var baseType = this.GetType().BaseType.GetGenericArguments()[0];
                        var callingItem = ObjectMapper.GetNativeObject(obj, baseType, DataContext, Controller.CurrentContext);
                        if (callingItem != null)
                        {
                            (this as IObjectHandler).CallingObject = callingItem;
                        }
                        else
                        {
                            // Unlike the other failures, a receiver that converts to null returns
                            // false together with a null value and a message.
                            returnValue = CefV8Value.CreateNull();
                            exception = "Invalid access, calling method from null entity";
                            return false;
                        }
                    }
                    // Exceptions thrown by the invoked method arrive wrapped in
                    // TargetInvocationException and go to the catch below.
                    var result = method.MethodInfo.Invoke(this, parameters);
                    // CallingObject is cleared only for entity handlers and only when Invoke
                    // returned normally.
                    if (this.IsEntityHandler())
                    {
                        (this as IObjectHandler).CallingObject = null;
                    }

                    // Converted inside the using block, so the result can still use the live
                    // DataContext.
                    returnValue = ObjectMapper.GetCefV8Value(result);
                }
                // A null exception with true tells the caller the call succeeded.
                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    // Object and entity handlers have no API path, so the type's full name labels
                    // the log entry; if GetAPIPath throws, the inner catch takes over.
                    var apiPath = GetAPIPath() ?? GetType().FullName;

                    // APIException is matched by exact type, either directly or as the inner
                    // exception, which covers one thrown by the invoked method and wrapped by
                    // reflection; both cases log only its message.
                    if (ex.GetType() == typeof(APIException))
                    {
                        Logger.LogAppException("App: " + Controller.CurrentAppNamespace + " method: " + apiPath + "." + name + "() => " + ex.Message, ex, Controller.CurrentAppNamespace);
                    }
                    else if (ex.InnerException != null && ex.InnerException.GetType() == typeof(APIException))
                    {
                        Logger.LogAppException("App: " + Controller.CurrentAppNamespace + " method: " + apiPath + "." + name + "() => " + ex.InnerException.Message, ex.InnerException, Controller.CurrentAppNamespace);
                    }
                    else
                    {
                        // Any other error is logged unwrapped from TargetInvocationException so
                        // the method's own exception is recorded.
                        var toLog = ex is TargetInvocationException ? ex.InnerException : ex;
                        Logger.LogAppException("Hard Error in App: " + Controller.CurrentAppNamespace + " method: " + apiPath + "." + name + "() => ", toLog , Controller.CurrentAppNamespace);
                    }
                    // After logging, the script receives null and an empty exception string, and
                    // true is returned.
                    returnValue = CefV8Value.CreateNull();
                    exception = "";
                    return true;
                }
                catch (Exception handlingEx)
                {
                    // A failure while logging gets one more log attempt, and any error from that
                    // is swallowed so Execute still returns a value.
                    try
                    {
                        //Something happened - do a full stop
                        Logger.LogWithException("Serious error in ErrorHandling@JavascriptHandler", handlingEx, LogLevel.enduser, Severity.error);
                    }
                    catch(Exception)
                    {
                    }
                    returnValue = CefV8Value.CreateNull();
                    exception = "";
                    return true;
                }
            }
        }

        /// <summary>
        /// Every expected authorization must be matched by an existing one with the same
        /// Authorization and either the same mode or Full; an empty expected list passes. Example:
        /// expected X in some mode is met by existing X in that mode or in Full, but not by X in
        /// another mode or Y in Full.
        /// </summary>
        private bool CheckAuthorization( IEnumerable<IAuthorization> expected, IEnumerable<IAuthorization> existing )
        {
            var isValid = true;
            foreach( var exp in expected )
            {
                // Assume no authorization exists
                isValid = false;
                // Scans all existing entries without breaking, so a match anywhere in the list
                // sets the flag.
                foreach( var ext in existing )
                {
                    // Check if authorization names match
                    if( exp.Authorization == ext.Authorization )
                    {
                        // Check if authorization level is sufficient
                        if( exp.AuthorizationMode == ext.AuthorizationMode || ext.AuthorizationMode == AuthorizationMode.Full )
                        {
                            // Required authorization exists, reset flag and break loop
                            isValid = true;
                        }
                    }
                }

                // If authorization was not found, it does not exist and we can stop
                if( !isValid )
                    return false;
            }

            return true;
        }

        public bool IsEntityHandler()
        {
            var baseType = this.GetType().BaseType;
            // True only when the direct base type is a construction of JavascriptEntityHandler<>.
            return baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof( JavascriptEntityHandler<> );
        }

        public bool IsObjectHandler()
        {
            var baseType = this.GetType().BaseType;
            var baseBaseType = baseType.BaseType;
            // Also accepts a handler whose direct generic base itself derives from a
            // JavascriptObjectHandler<> construction, one level further up.
            return baseType.IsGenericType && (baseType.GetGenericTypeDefinition() == typeof( JavascriptObjectHandler<> ) || baseBaseType.GetGenericTypeDefinition() == typeof( JavascriptObjectHandler<> ));
        }

        #region Extension script generation
        /// <summary>
        /// Extracts the API path for this handler
        /// </summary>
        /// <returns></returns>
        private string GetAPIPath()
        {
            // Object and entity handlers return null; other handlers need exactly one
            // JavascriptBindingAttribute, otherwise a plain Exception is thrown.
            if( this.IsEntityHandler() || this.IsObjectHandler() )
                return null;

            var thisType = this.GetType();
            var attributes = thisType.GetCustomAttributes( typeof( JavascriptBindingAttribute ), false );
            if( attributes.Length != 1 )
                throw new Exception();

            var bindingAttribute = attributes[ 0 ] as JavascriptBindingAttribute;
            return bindingAttribute.Name;
        }

        /// <summary>
        /// Generates the java script extension which should be used to expose the current binding to the inner scripting environment
        /// </summary>
        /// <returns>java script code</returns>
        public string GetExtensionScript()
        {
            // Builds one script: an optional var declaration, a guard that assigns an object
            // literal of method stubs, event helpers and constants only if the path is undefined,
            // then one guarded object per JavascriptEnumAttribute. Example: path "x" with method
            // get(id) gives var x;if (!x) {  x = {get: function(id) { native function get();return
            // get(id);}}; }.
            var extensionCode = new StringBuilder();

            // Create "standard defintion"
            var apiPath = GetAPIPath();

            // Add top-level identifiers
            if (APILevel == 0)
            {
                // Only a top-level path is declared with var; for a dotted path such as a.b the
                // parent object must already exist when the script runs.
                extensionCode.Append("var " + apiPath + ";");
            }

            // Define / check global variable
            extensionCode.Append("if (!");
            extensionCode.Append( apiPath );
            extensionCode.Append( ") {" );
            extensionCode.Append( "  " );
            extensionCode.Append( apiPath );
            extensionCode.Append( " = {" );

            var thisType = this.GetType();
            var methodInfos =
                from method in thisType.GetMethods()
                let attr = method.GetCustomAttributes( typeof( JavascriptMethodAttribute ), false )
                where attr.Length == 1
                select method;

            // Keeps commas only between method entries.
            var first = true;
            foreach( var methodInfo in methodInfos )
            {
                var info = methodInfo.GetCustomAttributes( typeof( JavascriptMethodAttribute ), false )[ 0 ] as JavascriptMethodAttribute;
                if( !first ) extensionCode.Append( "," );
                extensionCode.Append( info.MethodName );

                var firstParam = true;

                extensionCode.Append( ": function(" );

                var parameterNames = new StringBuilder();
                foreach( var param in methodInfo.GetParameters() )
                {
                    if( !firstParam )
                        parameterNames.Append( "," );
                    else
                        firstParam = false;

                    parameterNames.Append( param.Name );
                }

                extensionCode.Append( parameterNames );
                extensionCode.Append( ") {" );
                // Each stub declares a V8 native function with the method's JavaScript name and
                // forwards its arguments, so the call reaches Execute under that name; parameter
                // names are copied from the C# parameters.
                extensionCode.Append( " native function " );
                extensionCode.Append( info.MethodName );
                extensionCode.Append( "();" );
                extensionCode.Append( "return " );
                extensionCode.Append( info.MethodName );
                extensionCode.Append( "(" );
                extensionCode.Append( parameterNames );
                extensionCode.Append( ");" );
                extensionCode.Append( "}" );
                first = false;
            }

            // Event handling
            if( CallbackMetadata.Count > 0 )
            {
                // Adds the generic on(eventName, func), which reaches Execute's event branch, plus
                // one shortcut per event; for example event "changed" on path "x" becomes changed:
                // function( func ) { x.on( 'changed', func); }.
                extensionCode.Append(", on: function( eventName, func ) { native function on(); return on(eventName, func); } ");
                foreach (var eventName in CallbackMetadata.Keys)
                {
                    var metadata = CallbackMetadata[eventName];
                    extensionCode.Append(", ");
                    extensionCode.Append(eventName);
                    extensionCode.Append(": function( func ) { ");
                    extensionCode.Append(apiPath);
                    extensionCode.Append(".on( '");
                    extensionCode.Append(eventName);
                    extensionCode.Append("', func); }");
                }
            }

            // Mappings
            var fieldInfos =
                from field in thisType.GetFields( BindingFlags.Public | BindingFlags.Static )
                where field.IsLiteral
                select field;
            // Public const fields declared on the concrete type become properties with their
            // ToString text in single quotes; a static lookup without FlattenHierarchy skips
            // constants inherited from base classes.
            foreach( var fieldInfo in fieldInfos )
            {
                var key = fieldInfo.Name;
                var value = fieldInfo.GetValue( this ).ToString();

                extensionCode.Append( ", " );
                extensionCode.Append( key );
                extensionCode.Append( ": '" );
                extensionCode.Append( value );
                extensionCode.Append( "'" );
            }

            extensionCode.Append( "}; }" );

            // Enum handling
            var enumAttributes = thisType.GetCustomAttributes( typeof( JavascriptEnumAttribute ), false );
            foreach( var enumAttribute in enumAttributes )
            {
                var jsEnumAttr = enumAttribute as JavascriptEnumAttribute;
                extensionCode.Append( "if (!" );
                extensionCode.Append( apiPath );
                extensionCode.Append( "." );
                extensionCode.Append( jsEnumAttr.EnumName );
                extensionCode.Append( ") {" );
                extensionCode.Append( "  " );
                extensionCode.Append( apiPath );
                extensionCode.Append( "." );
                extensionCode.Append( jsEnumAttr.EnumName );
                extensionCode.Append( " = {" );

                var enumType = jsEnumAttr.EnumType;
                var fields = enumType.GetFields();
                var firstField = true;

                foreach( var enumField in fields )
                {
                    // An enum's GetFields also returns its instance value field; this check keeps
                    // only the named constants, whose field type is the enum itself.
                    if( enumField.FieldType.BaseType != typeof( Enum ) )
                        continue;

                    var name = enumField.Name;
                    // GetRawConstantValue gives the underlying number, so each member is emitted
                    // as a numeric property, e.g. Name: 2.
                    var value = enumField.GetRawConstantValue().ToString();

                    if( firstField )
                    {
                        extensionCode.Append( name );
                        extensionCode.Append( ": " );
                        extensionCode.Append( value );
                        firstField = false;
                    }
                    else
                    {
                        extensionCode.Append( ", " );
                        extensionCode.Append( name );
                        extensionCode.Append( ": " );
                        extensionCode.Append( value );
                    }
                }

                extensionCode.Append( "}; }" );
            }

            return extensionCode.ToString();
        }
        #endregion

        /// <summary>
        /// Returns the first authorization of the calling app with the given Authorization and
        /// either the requested mode or Full, or null if none matches; throws when the current app
        /// is not Authorizable.
        /// </summary>
        protected IAuthorization GetCallingAppAuthorization(Authorization auth, AuthorizationMode mode)
        {
            if( !( Controller.CurrentApp is Authorizable ))
                throw new Exception("Current app is no authoriable!");

            foreach( var item in CallingAppAuthorizations )
            {
                if( item.Authorization == auth)
                {
                    if (item.AuthorizationMode == mode || item.AuthorizationMode == AuthorizationMode.Full)
                        return item;
                }
            }

            return null;
        }
    }
}
