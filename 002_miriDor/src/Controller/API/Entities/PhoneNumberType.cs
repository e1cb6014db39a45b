namespace miriDor.Controller.API.Entities
{
    /// <summary>
    /// Kinds of phone numbers of an Outlook contact.
    /// </summary>
    public enum PhoneNumberType
    {
        Assistant,
        Business,
        Business2,
        BusinessFax,
        Callback,
        Car,
        CompanyMain,
        Home,
        Home2,
        HomeFax,
        ISDN,
        Mobile,
        Other,
        OtherFax,
        Pager,
        Primary,
        Radio,
        Telex,
        TTYTDD
    }
}
