namespace miriDor.Controller.API.Entities
{
    /// <summary>
    /// Type of the value of a form field (velveto.formData).
    /// </summary>
    public enum FormDataType
    {
        String = 0,

        Json = 1,

        File = 2
    }
}
