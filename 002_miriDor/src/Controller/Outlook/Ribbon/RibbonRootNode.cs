/*
 * A ribbon node flagged as top level that also carries a RenderTo string array; Clone copies that
 * array by reference, so the clone and the original share it.
 */
namespace miriDor.Controller.Outlook.Ribbon
{
    public class RibbonRootNode : RibbonNode
    {
        public string[] RenderTo {get;set;}

        public RibbonRootNode()
        {
            IsTopLevel = true;
        }

        public override RibbonNode Clone()
        {
            RibbonNode node = base.Clone();
            (node as RibbonRootNode).RenderTo = RenderTo;
            return node;
        }

    }
}
