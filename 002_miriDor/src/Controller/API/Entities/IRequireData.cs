namespace miriDor.Controller.API.Entities
{
    /// <summary>
    /// A require container that takes data with the requirement.
    /// </summary>
    internal interface IRequireData
    {
        object RequireData { get; set; }
    }
}
