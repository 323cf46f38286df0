/*
 * Shows the status parameters in a paged ListView backed by a StatusListManager. The page comes
 * from the route number, or 0 for plain /status. Page changes come back through SelectNewPage,
 * which navigates to the matching route. No editor is offered.
 */
using CfpFrontEnd.Tools;
using CfpLibrary.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CfpFrontEnd.Pages
{
    [Route("/status/{PageNumber:int}")]
    [Route("/status")]
    [Layout(typeof(Components.MainLayout))]
    public class Status : ComponentBase
    {
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Parameter]         
        public int PageNumber { get; set; }    
        [Inject]
        private EpsilonSystem EpsilonSystem { get; set; }

        private IListManager _listManager = new EmptyListManager();

        protected override void OnInitialized()
        {
            _listManager = new StatusListManager(EpsilonSystem);
            base.OnInitialized();
        }

        private void SelectNewPage(int newPageNumber)
        {
            // Passing true as forceLoad when the chosen page is the current one makes the browser
            // load that page in full.
            NavigationManager.NavigateTo($"/status/{newPageNumber}", newPageNumber == PageNumber);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Components.ListView>(0);
            builder.AddAttribute(1, "ListManager", _listManager);
            builder.AddAttribute(2, "PageIndex", PageNumber);
            builder.AddAttribute(3, "OnSelectNewPage", EventCallback.Factory.Create<int>(this, SelectNewPage));
            builder.CloseComponent();
        }
    }
}
