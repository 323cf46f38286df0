/*
 * Covers the screen with a moving logo while UIState.ScreenSaverActive is set, and renders nothing
 * otherwise. DoUpdate moves the logo to a random position once its deadline has passed, and any
 * pointer press on the overlay resets the screen saver timer in UIState.
 */
using CfpFrontEnd.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CfpFrontEnd.Components
{
    public class ScreenSaver : UpdatingComponent
    {
        private int LogoLeft { get; set; } = 20;
        private int LogoTop { get; set; } = 20;
        /// <summary>
        /// Set at construction, so the first move comes no sooner than ten seconds after the
        /// component is created. If the saver becomes active after that deadline, the first
        /// DoUpdate while active moves the logo at once.
        /// </summary>
        private DateTime _nextLogoMoveAt = DateTime.UtcNow.AddSeconds(10);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!UIState.ScreenSaverActive)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "screen-saver");
            builder.AddAttribute(2, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, Touched));

            builder.OpenElement(3, "img");
            builder.AddAttribute(4, "class", "screen-saver-logo");
            builder.AddAttribute(5, "style", $"left: {LogoLeft}px; top: {LogoTop}px;");
            builder.AddAttribute(6, "src", "/img/Selvatro-Transparent-blue-white.png");
            builder.AddAttribute(7, "width", "180");
            builder.AddAttribute(8, "height", "57");
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            EnableUpdates();
        }

        protected override Task DoUpdate()
        {
            // The logo moves only while the saver is active, and the next deadline is counted from
            // this move.
            if (UIState.ScreenSaverActive && DateTime.UtcNow >= _nextLogoMoveAt)
            {
                MoveLogo();
                _nextLogoMoveAt = DateTime.UtcNow.AddSeconds(10);
            }

            return base.DoUpdate();
        }

        private void MoveLogo()
        {
            var rng = new Random();
            // The upper bound of Next is exclusive, so left ranges over 0–599 and top over 0–419.
            LogoLeft = rng.Next(0, 600);  // Image is 180px wide
            LogoTop = rng.Next(0, 420);   // Image height is 57px
        }

        private void Touched()
        {
            UIState.ResetScreenSaverTimer();
        }
    }
}
