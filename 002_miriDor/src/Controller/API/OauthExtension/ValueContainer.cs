namespace miriDor.Controller.API.OauthExtension
{
    /// <summary>
    /// Container of a single value sent as JSON body to the velveto server, e.g. the refresh
    /// token: {"value": "..."}.
    /// </summary>
    internal class ValueContainer<T>
    {
        public T value { get; set; }

        public ValueContainer(T value)
        {
            this.value = value;
        }
    }
}
