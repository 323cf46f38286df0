/*
 * Shows the configuration parameters in a paged ListView. The page comes from the route number,
 * which stays 0 when the route is plain /settings. When UIState has a parameter being edited, an
 * editor is drawn after the list: a ListEditor for list-type parameters and a TextEditor for any
 * other type. ListView reports edit starts and page changes through the callbacks wired up in
 * BuildRenderTree.
 */
using CfpFrontEnd.Tools;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CfpFrontEnd.Pages
{
    [Route("/settings/{PageNumber:int}")]
    [Route("/settings")]
    [Layout(typeof(Components.MainLayout))]
    public class Settings : ComponentBase
    {
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Parameter]
        public int PageNumber { get; set; }
        [Inject]
        private EpsilonSystem EpsilonSystem { get; set; }
        [Inject]
        private UIState UIState { get; set; }

        /// <summary>
        /// Set to an empty manager so the field is never null before OnInitialized swaps in a
        /// ConfigListManager built from the injected system.
        /// </summary>
        private IListManager _listManager = new EmptyListManager();

        protected override void OnInitialized()
        {
            _listManager = new ConfigListManager(EpsilonSystem);
            base.OnInitialized();
        }

        private void SelectNewPage(int newPageNumber)
        {
            // The second argument is forceLoad. Choosing the page already shown forces a full
            // load, while any other page uses normal client-side navigation.
            NavigationManager.NavigateTo($"/settings/{newPageNumber}", newPageNumber == PageNumber);
        }

        //the state of the UI only changes when a new parameter is selected so tell the UI to refresh when we return from the editor panel
        private Task EditorClosed()
        {
            // The refresh comes from the EventCallback being created with this component as
            // receiver, not from anything inside this method.
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Components.ListView>(0);
            builder.AddAttribute(1, "ListManager", _listManager);
            builder.AddAttribute(2, "PageIndex", PageNumber);
            // Re-rendering here makes the CurrentEditParameter check below run, so the editor
            // appears once ListView starts an edit.
            builder.AddAttribute(3, "OnStartEdit", EventCallback.Factory.Create(this, StateHasChanged));
            builder.AddAttribute(4, "OnSelectNewPage", EventCallback.Factory.Create<int>(this, SelectNewPage));
            builder.CloseComponent();

            if (UIState.CurrentEditParameter != null)
            {
                if (UIState.CurrentEditParameter.Type == ParameterType.List)
                {
                    builder.OpenComponent<Components.ListEditor>(5);
                    builder.AddAttribute(6, "OnClose", EventCallback.Factory.Create(this, EditorClosed));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<Components.TextEditor>(7);
                    builder.AddAttribute(8, "OnClose", EventCallback.Factory.Create(this, EditorClosed));
                    builder.CloseComponent();
                }
            }
        }
    }
}
