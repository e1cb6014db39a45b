namespace miriDor.Controller.API.Core
{
    /// <summary>
    /// Runs when the app context in which a require container was created is left; gets the
    /// requirement the app asked for.
    /// </summary>
    internal delegate void ExecuteRequireBlock(Requirement req);

    /// <summary>
    /// Like ExecuteRequireBlock, with the data passed to require (mapped to T).
    /// </summary>
    internal delegate void ExecuteRequireBlock<T>(Requirement req, T data);
}
