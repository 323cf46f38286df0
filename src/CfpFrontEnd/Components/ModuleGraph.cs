/*
 * Renders one fibre module slot as two RF channel graphs and a title, and picks which receiver
 * channels feed each graph from the receiver type and the slot Index. OnInitialized reads the
 * supervisor mode once and subscribes to UIState.OnChange, so any UI state change triggers a
 * re-render on the renderer's dispatcher; Dispose removes that handler. OnParametersSet fills
 * Channel before each render. BuildRenderTree passes pairs from Channel to the child graphs, along
 * with the module's level percentage and fault flag for fibre 0 and fibre 1.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using CfpLibrary.SubSystems;
using CfpFrontEnd.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CfpFrontEnd.Components
{
    public class ModuleGraph : ComponentBase, IDisposable
    {
        [Parameter]
        public string? Class { get; set; }
        [Parameter]
        public int Index { get; set; }     
        [Parameter]
        public RFOverFibreModule? Module { get; set; }

        [Parameter]
        public string? Title { get; set; }

        [Inject]
        private EpsilonSystem EpsilonSystem { get; set;} = null!;

        [Inject]
        private UIState UIState { get; set; } = null!;

        /// <summary>
        /// Holds four receiver channel indices: lower and upper for the first graph, then lower and
        /// upper for the second. It stays empty until OnParametersSet runs, which Blazor does
        /// before the first render, so the indexing in BuildRenderTree sees four entries.
        /// </summary>
        private int[] Channel {get;set;} =Array.Empty<int>();
        private bool DualPed { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Class);

            // With no module, or a module that is not present, only the title is drawn.
            if (Module != null && Module.IsPresent)
            {
                builder.OpenComponent<RfChannelGraph>(2);
                builder.AddAttribute(3, "Class", "rf-graph-0");
                builder.AddAttribute(4, "UpperTitle", "RF 1");
                builder.AddAttribute(5, "LowerTitle", "Fibre 1");
                builder.AddAttribute(6, "DualPed", DualPed);
                builder.AddAttribute(7, "ChannelL", Channel[0]);
                builder.AddAttribute(8, "ChannelU", Channel[1]);
                builder.AddAttribute(9, "GraphPercentage", Module.GetFibreLevelBarGraphPercentage(0));
                builder.AddAttribute(10, "IsFaulty", Module.IsFaulty(0));
                builder.CloseComponent();

                builder.OpenComponent<RfChannelGraph>(12);
                builder.AddAttribute(13, "Class", "rf-graph-1");
                builder.AddAttribute(14, "UpperTitle", "RF 2");
                builder.AddAttribute(15, "LowerTitle", "Fibre 2");
                builder.AddAttribute(16, "DualPed", DualPed);
                builder.AddAttribute(17, "ChannelL", Channel[2]);
                builder.AddAttribute(18, "ChannelU", Channel[3]);
                builder.AddAttribute(19, "GraphPercentage", Module.GetFibreLevelBarGraphPercentage(1));
                builder.AddAttribute(20, "IsFaulty", Module.IsFaulty(1));
                builder.CloseComponent();
            }

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "module-title");
            builder.AddContent(23, Title);
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Read only at initialisation, so a later change of the "supmode" parameter is not
            // reflected until the component is created again.
            DualPed = EpsilonSystem.SupervisorDevice.GetParameter("supmode").IntValue == 0;

            UIState.OnChange += OnUpdate;
            base.OnInitialized();
        }
        private async Task OnUpdate()
        {
            await InvokeAsync(StateHasChanged);
        }
        void IDisposable.Dispose()
        {
            UIState.OnChange -= OnUpdate;
        }

        /// <summary>
        /// Example: with a ReceiverD380 and Index 1, the first graph gets channels 2 and 6 and the
        /// second gets 3 and 7. With any other receiver and Index 0, they get 0 and 7, then 1 and
        /// 6. Any Index other than 0 takes the second mapping.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (EpsilonSystem.ReceiverDevice is ReceiverD380)
            {
                if (Index == 0)
                {
                    Channel = [0, 4, 1, 5];
                }
                else
                {
                    Channel = [2, 6, 3, 7];
                }
            }
            else
            {
                if (Index == 0)
                {
                    Channel = [0, 7, 1, 6];
                }
                else
                {
                    Channel = [2, 5, 3, 4];
                }
            }
            base.OnParametersSet();

        }
    }
}
