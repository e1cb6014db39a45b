using miriDor.Model.Entities;

namespace miriDor.Controller.API.Core.Handler
{
    /// <summary>
    /// Pages through the entities of its type.
    /// </summary>
    internal interface IPageHandler
    {
        PageEntity NextPage(PageEntity currentPage);

        PageEntity Page(PageEntity currentPage, long page);

        PageEntity PreviousPage(PageEntity currentPage);
    }
}
