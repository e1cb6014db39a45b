namespace miriDor.View.Chromium
{
    /// <summary>
    /// Raised on Navigation in Main Window.
    /// </summary>
    /// <param name="toTarget">Navigation logic: If true show Sucess- else Errorpage.</param>
    public delegate void NavigationHandler(bool toTarget);
}
