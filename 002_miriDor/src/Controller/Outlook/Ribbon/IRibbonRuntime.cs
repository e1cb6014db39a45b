namespace miriDor.Controller.Outlook.Ribbon
{
    /// <summary>
    /// Holds the ribbon nodes the apps created, compiles them to the ribbon XML files and
    /// invalidates Office's ribbon UI.
    /// </summary>
    public interface IRibbonRuntime
    {
        void Initialize(Microsoft.Office.Core.IRibbonUI officeUI);

        void AddNode(RibbonRootNode node);

        RibbonNode GetInstanceNode(string uniqueId);

        void RegisterInstanceNode(RibbonNode node, bool allowUpdate = false);

        void UnregisterInstanceNodes(string appNamespace);

        void Compile();

        void Invalidate(RibbonNode node = null, bool noCompile = false);
    }
}
