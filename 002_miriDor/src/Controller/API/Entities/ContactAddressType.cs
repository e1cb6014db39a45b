namespace miriDor.Controller.API.Entities
{
    /// <summary>
    /// Kinds of postal addresses of an Outlook contact.
    /// </summary>
    public enum ContactAddressType
    {
        Home,
        Business,
        Other
    }
}
