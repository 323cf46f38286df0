/*
 * Renders the title bar. It shows an alarm icon when an alarm is active, the current screen type
 * name, a lock icon, and the page title with module details on the slot pages. On the supervisor's
 * own page it adds the unit's IP address. On each navigation the screen type name is looked up
 * from the URL in a prefix table, and DoUpdate refreshes the IP address and re-renders. The
 * LocationChanged subscription made in OnInitialized is removed in Dispose before the base class
 * is disposed.
 */
using CfpLibrary.Hardware;
using CfpLibrary.Hosting;
using CfpLibrary.Parameters;
using CfpFrontEnd.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Serilog;

namespace CfpFrontEnd.Components
{
    public class TitleBar : UpdatingComponent
    {
        [Inject]
        private EpsilonSystem EpsilonSystem { get; set; } = null!;

        [Inject]
        private NavigationManager NavManager { get; set; } = null!;

        [Inject]
        private IHardwareManager Hardware { get; set; } = null!;

        /// <summary>
        /// Shown until the first navigation after the component starts, because LocationChanged
        /// fires only when the location changes.
        /// </summary>
        private string _screenTypeName = "SelvaTro";
        private string _ipAddress = "";

        /// <summary>
        /// Checked in order, ignoring case, and the first prefix that the relative path starts with
        /// wins. A longer prefix that begins with a shorter listed one must come before it.
        /// </summary>
        private static List<(string locPrefix, string screenTypeName)> _screenTypeMap = [
            ("status", "STATUS"),
            ("settings", "SETTINGS"),
            ("system", "SYSTEM"),
            ("network", "NETWORK"),
            ("textedit","EDIT"),
            ("preview", "PREVIEW")
        ];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "title-trail ml-1");

            if (EpsilonSystem.AlarmIsActive)
            {
                builder.OpenElement(2, "span");
                builder.AddAttribute(3, "class", "title-alarm fa fa-exclamation-triangle");
                // Touching the alarm icon navigates to the alarms page.
                builder.AddAttribute(4, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnAlarmTouched));
                builder.CloseElement();
            }

            builder.OpenElement(5, "span");
            builder.AddContent(6, _screenTypeName);
            builder.CloseElement();
            builder.AddMarkupContent(7, " |\n");

            // Only Unlocked and Locked draw an icon; any other lock state shows none.
            switch (UIState.LockState)
            {
                case LockState.Unlocked:
                    builder.AddMarkupContent(8, "<span class=\"title-lock fa fa-lock-open\"></span>");
                    break;
                case LockState.Locked:
                    builder.AddMarkupContent(9, "<span class=\"title-lock fa fa-lock\"></span>");
                    break;
            }

            builder.OpenElement(10, "span");
            builder.AddContent(11, UIState.PageTitle);
            builder.CloseElement();

            // Slot pages append the module's "thed" display value, or "Absent" when the module is
            // not present.
            if (UIState.PageTitle == "Slot 1")
            {
                if (EpsilonSystem.FibreModule1.IsPresent)
                {
                    builder.OpenElement(12, "span");
                    builder.AddContent(13, " - ");
                    builder.AddContent(14, EpsilonSystem.FibreModule1.GetParameter("thed").DisplayValue);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(15, "<span> - Absent</span>");
                }
            }

            if (UIState.PageTitle == "Slot 2")
            {
                if (EpsilonSystem.FibreModule2.IsPresent)
                {
                    builder.OpenElement(16, "span");
                    builder.AddContent(17, " - ");
                    builder.AddContent(18, EpsilonSystem.FibreModule2.GetParameter("thed").DisplayValue);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(19, "<span> - Absent</span>");
                }
            }

            builder.CloseElement();

            // The address span sits outside the title-trail span. It appears only when the page
            // title equals the supervisor's "supunam" display value.
            if (UIState.PageTitle == EpsilonSystem.SupervisorDevice.GetParameter("supunam").DisplayValue)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "title-position");
                builder.AddContent(22, _ipAddress);
                builder.CloseElement();
            }
        }

        protected override void OnInitialized()
        {
            NavManager.LocationChanged += OnLocationChanged;
            
            EnableUpdates();
        }

        protected override async Task DoUpdate()
        {
            // Re-read on each update, so an address change shows without any navigation.
            _ipAddress = Hardware.GetCfpAddress().ToString();
            await InvokeAsync(StateHasChanged);
        }



        private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            _screenTypeName = GetScreenType(e.Location);
            StateHasChanged();
        }

        /// <summary>
        /// Example: a path of "settings/display" gives "SETTINGS". A path matching no prefix logs a
        /// warning and returns the default name.
        /// </summary>
        private string GetScreenType(string location)
        {
            string relative = NavManager.ToBaseRelativePath(location);
            foreach ((string locPrefix, string screenTypeName) item in _screenTypeMap)
            {
                if (relative.StartsWith(item.locPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return item.screenTypeName;
                }
            }
            Log.Warning("Can't find prefix in relative path: {Relative}", relative);

            return "SelvaTro";
        }

        private void OnAlarmTouched()
        {
            NavManager.NavigateTo("alarms");

        }
        public override void Dispose()
        {
            NavManager.LocationChanged -= OnLocationChanged;
            base.Dispose();
        }

    }

}
