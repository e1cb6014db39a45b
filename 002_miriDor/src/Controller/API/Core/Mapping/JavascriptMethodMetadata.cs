using System.Reflection;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Annotations;

namespace miriDor.Controller.API.Core.Mapping
{    
    /// <summary>
    /// Represents the method metadata ready to be invoked
    /// </summary>
    internal class JavascriptMethodMetadata
    {
        /// <summary>
        /// Reflection Method info for the class method
        /// </summary>
        public MethodInfo MethodInfo { get; set; }
    
        public ParameterInfo[] MethodParameter { get; set; }

        public ParameterInfo ReturnParameter { get; set; }

        public IAuthorization[] RequiredAuthorization { get; set; }

        public MethodExecution MethodExecution { get; set; }

        /// <summary>
        /// True only when at least one authorization is listed. Null and empty both mean no
        /// authorization needed.
        /// </summary>
        public bool RequiresAuthorization
        {
            get { return RequiredAuthorization != null && RequiredAuthorization.Length > 0; }
        }

    }
}
