/*
 * A button that reacts on pointer down instead of click. It forwards the event to OnTouch and
 * resets the screen saver timer in UIState on every press. Setting Visible to false hides it with
 * an inline display style that replaces any Style given.
 */
using CfpFrontEnd.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CfpFrontEnd.Components
{
    public class TouchButton : ComponentBase
    {
        [Inject]
        private UIState UIState { get; set; } = null!;
        [Inject]
        private NavigationManager NavManager { get; set; } = null!;

        [Parameter]
        public string? Id { get; set; }
        [Parameter]
        public string? Style { get; set; }

        [Parameter]
        public EventCallback<PointerEventArgs> OnTouch { get; set; }

        [Parameter]
        public string? Class { get; set; }  // For Tailwind or other class names
        [Parameter]
        public bool Visible { get; set; } = true;

        [Parameter]
        public RenderFragment? ChildContent { get; set; }


        /// <summary>
        /// When the button is hidden, the Style parameter is dropped entirely rather than merged.
        /// </summary>
        private string? VisibilityStyle
        {
            get
            {
                if (!Visible)
                {
                    return "display: none;";
                }
                return Style;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", Class);
            builder.AddAttribute(3, "style", VisibilityStyle);
            builder.AddAttribute(4, "touch-action", "none");
            builder.AddAttribute(5, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnTouched));
            builder.AddContent(6, ChildContent);
            builder.CloseElement();
        }

        private async Task OnTouched(PointerEventArgs args)
        {
            // In DOM pointer events, button 2 is the secondary button, usually the right one. Such
            // presses do not raise OnTouch but still count as activity for the screen saver.
            if (args.Button != 2)
            {
                await OnTouch.InvokeAsync(args);
            }

            UIState.ResetScreenSaverTimer();
        }

    }
}
