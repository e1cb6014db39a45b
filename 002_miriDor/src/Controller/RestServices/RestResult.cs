namespace miriDor.Controller.RestServices
{
    /// <summary>
    /// Common result shape returned by the REST services.
    /// </summary>
    class RestResult
    {
        /// <summary>
        /// False if the request failed. More informations can be found at error and errorCode properties.
        /// </summary>
        public bool success { get; set; }

        /// <summary>
        /// Meaningful only when success is false.
        /// </summary>
        public int errorCode { get; set; }

        /// <summary>
        /// If request failed, error care contain an error message which can be displayed to the user.
        /// </summary>
        public string error { get; set; }
    }
}
