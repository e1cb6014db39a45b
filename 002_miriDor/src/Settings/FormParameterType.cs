namespace miriDor.Settings
{
    /// <summary>
    /// Parameter type used in integration.xml
    /// </summary>
    public enum FormParameterType
    {
        /// <summary>
        /// A textbox
        /// </summary>
        Text = 1,

        /// <summary>
        /// A multiline textbox
        /// </summary>
        TextArea = 2,

        /// <summary>
        /// A checkbox
        /// </summary>
        Checkbox = 3,

        /// <summary>
        /// A dropdwon list
        /// </summary>
        DropDown = 4,

        /// <summary>
        /// A grid view
        /// </summary>
        Container = 5
    }
}
