/*
 * Shows a prompt that asks whether a changed parameter should be controlled from the front panel
 * or by its owning subsystem, for the parameter held in UIState.OwnershipQueryParameter. The
 * parameter is captured in OnInitialized and re-read in DoUpdate, which re-renders only when the
 * reference held in UIState differs from the one shown. Either button sets ownership on the
 * parameter and then clears the query in UIState.
 */
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using CfpFrontEnd.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CfpFrontEnd.Components
{
    public class OwnershipQuery : UpdatingComponent
    {
        private OwnedParameter? Parameter { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With no pending query nothing is rendered at all, not even the box.
            if (Parameter == null)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "message-box");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "my-4 text-centre");
            // The owner name appears both as the heading and as the label of the second button.
            builder.AddContent(4, Parameter.Owner);
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex grow items-center justify-center text-center");
            builder.AddMarkupContent(8, "\n            The value of '");
            builder.AddContent(9, Parameter.Parameter.Label);
            builder.AddMarkupContent(10, "' has changed.  Who should control this?\n        ");
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "flex justify-center gap-8 my-4 h-20");

            builder.OpenComponent<TouchButton>(14);
            builder.AddAttribute(15, "class", "w-auto min-w-40 px-4");
            // The "Front Panel" button hands control to the front panel through SetOwnedByCfp.
            builder.AddAttribute(16, "OnTouch", EventCallback.Factory.Create<PointerEventArgs>(this, CfpMaster));
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(content => content.AddContent(18, "Front Panel")));
            builder.CloseComponent();

            builder.OpenComponent<TouchButton>(20);
            builder.AddAttribute(21, "class", "w-auto min-w-40 px-4");
            builder.AddAttribute(22, "OnTouch", EventCallback.Factory.Create<PointerEventArgs>(this, SubSystemMaster));
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(content => content.AddContent(24, Parameter.Owner)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            Parameter = UIState.OwnershipQueryParameter;
            EnableUpdates();
        }

        protected override Task DoUpdate()
        {
            // This is a reference comparison. A new query object is picked up even for the same
            // parameter, and a null from UIState is stored so the next render draws nothing.
            if(UIState.OwnershipQueryParameter != Parameter)
            {
                Parameter = UIState.OwnershipQueryParameter;
                return InvokeAsync(StateHasChanged);
            }
            return Task.CompletedTask;
        }

        private void CfpMaster()
        {
            // Ownership is set before the query is cleared; with no parameter, only the clear
            // happens.
            Parameter?.Parameter.SetOwnedByCfp();
            UIState.ClearOwnershipQuery();
        }
        private void SubSystemMaster()
        {
            Parameter?.Parameter.SetOwnedBySubSystem();
            UIState.ClearOwnershipQuery();
        }
    }

}
