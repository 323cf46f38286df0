/*
 * Renders the page that lists web addresses for the Epsilon unit, the receiver, the decoder, the
 * cam control unit and two fibre slots, followed by navigation buttons. Each subsystem entry is
 * built by MakeSubSystemLink, which gets the URL for that subsystem's web port from
 * MakeSubsystemUrl. The base address is the hardware manager's CFP address when running on the
 * front panel, and the navigation manager's base URI otherwise. OnInitializedAsync sets the page
 * title, builds version text and calls EnableUpdates before the base initialisation runs.
 */
using CfpFrontEnd.Tools;
using CfpLibrary.Hardware;
using CfpLibrary.Hosting;
using CfpLibrary.SubSystems;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Hosting;
using Microsoft.JSInterop;
using System.Reflection;

namespace CfpFrontEnd.Pages
{
    [Route("/networklinks")]
    [Layout(typeof(Components.MainLayout))]
    public class NetworkLinks : UpdatingComponent
    {
        [Inject] private NavigationManager NavManager { get; set; }
        [Inject] private IHostEnvironment Environment { get; set; }
        [Inject] private IJSRuntime JsRuntime {  get; set; }
        [Inject] private EpsilonSystem EpsilonSystem { get; set; }
        [Inject] private IHardwareManager Hardware { get; set; }

        private string _uiInfo;
        private string _iduInfo;
        bool _showUpgrade = false;

        private string MakeSubsystemUrl(int portNumber)
        {
            string baseUri = UIState.RunningOnFrontPanel ? $"http://{Hardware.GetCfpAddress()}/" : NavManager.BaseUri;

            // A port of 0 returns the base address unchanged. The Epsilon entry uses this to show
            // the unit's own address.
            if (portNumber == 0)
                return baseUri;

            var uriBuilder = new UriBuilder(baseUri) { Port = portNumber };
            return uriBuilder.ToString();
        }

        /// <summary>
        /// On the front panel only the URL text is shown. Elsewhere the result is an empty anchor
        /// with a link icon class that opens the subsystem page in a new tab.
        /// </summary>
        private MarkupString MakeSubSystemLink(ConnectedSubSystem subsystem)
        {
            if (UIState.RunningOnFrontPanel)
                return (MarkupString)MakeSubsystemUrl(subsystem.WebInterfacePort);

            return (MarkupString)("<a href='" + MakeSubsystemUrl(subsystem.WebInterfacePort) + "' target='_blank' class='fa fa-link'></a>");
        }

        private MarkupString RxLink => MakeSubSystemLink(EpsilonSystem.ReceiverDevice);
        private MarkupString DecoderLink => MakeSubSystemLink(EpsilonSystem.DecoderDevice);
        private MarkupString IduLink => MakeSubSystemLink(EpsilonSystem.Idu);

        /// <summary>
        /// A fibre slot whose module reports IsPresent as false shows the text "Absent" instead of
        /// a link.
        /// </summary>
        private MarkupString FibreLink1 => EpsilonSystem.FibreModule1.IsPresent ? MakeSubSystemLink(EpsilonSystem.FibreModule1) : (MarkupString)"Absent";
        private MarkupString FibreLink2 => EpsilonSystem.FibreModule2.IsPresent ? MakeSubSystemLink(EpsilonSystem.FibreModule2) : (MarkupString)"Absent";

        /// <summary>
        /// Only a DorrivioDecoder150 is reset. Any other decoder type makes this a no-op.
        /// </summary>
        private async Task ResetDecoder()
        {
            if (EpsilonSystem.DecoderDevice is DorrivioDecoder150 decoder)
                await decoder.ResetUnit();
        }

        protected override async Task OnInitializedAsync()
        {
            // The instance name is the last folder of the content root. For example,
            // /opt/cfp/unitA gives "unitA".
            string instance = Path.GetFileName(Environment.ContentRootPath);
            _uiInfo = Assembly.GetExecutingAssembly().GetName().Version?.ToString() + " " + instance;
            _showUpgrade = !UIState.RunningOnFrontPanel;

            await UIState.SetPageTitleAsync("Links", LockState.NoLock);
            EnableUpdates();
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Sequence numbers are fixed constants that the renderer uses to diff successive renders.
        /// Keep them unique and increasing when adding or moving elements.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "misc-grid");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "misc-body");
            builder.OpenElement(4, "ul");
            builder.AddAttribute(5, "class", "system-info-list");

            builder.OpenElement(6, "li");
            builder.AddMarkupContent(7, "<label>Epsilon:</label>");
            builder.AddContent(8, MakeSubsystemUrl(0));
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n            ");

            builder.OpenElement(10, "li");
            builder.AddMarkupContent(11, "<label>Receiver:</label>");
            builder.AddContent(12, RxLink);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n            ");

            builder.OpenElement(14, "li");
            builder.AddMarkupContent(15, "<label>Decoder:</label>");
            builder.AddContent(16, DecoderLink);
            builder.CloseElement();
            builder.AddMarkupContent(17, "\r\n            ");

            builder.OpenElement(18, "li");
            builder.AddMarkupContent(19, "<label>Cam Control:</label>");
            builder.AddContent(20, IduLink);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\r\n            ");

            builder.OpenElement(22, "li");
            builder.AddMarkupContent(23, "<label>Slot 1:</label>");
            builder.AddContent(24, FibreLink1);
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n            ");

            builder.OpenElement(26, "li");
            builder.AddMarkupContent(27, "<label>Slot 2:</label>");
            builder.AddContent(28, FibreLink2);
            builder.CloseElement();

            // These two calls close the list and the misc-body div. The outer misc-grid div stays
            // open until the end so that the buttons sit inside it.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n    ");

            builder.OpenComponent<Components.TouchNavButton>(30);
            builder.AddAttribute(31, "href", "system");
            builder.AddAttribute(32, "class", "front-button");
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(content => content.AddContent(34, "BACK")));
            builder.CloseComponent();
            builder.AddMarkupContent(35, "\r\n    ");

            builder.OpenComponent<Components.TouchNavButton>(36);
            builder.AddAttribute(37, "href", "networkports");
            builder.AddAttribute(38, "class", "front-button");
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(content => content.AddContent(40, "PORTS")));
            builder.CloseComponent();
            builder.AddMarkupContent(41, "\r\n    ");

            builder.OpenComponent<Components.TouchNavButton>(42);
            builder.AddAttribute(43, "href", "filing");
            builder.AddAttribute(44, "class", "front-button");
            builder.AddAttribute(45, "ChildContent", (RenderFragment)(content => content.AddContent(46, "CONFIG")));
            builder.CloseComponent();

            // The log file link is added only when not running on the front panel.
            if (!UIState.RunningOnFrontPanel)
                builder.AddMarkupContent(47, "<a class=\"front-button log-link\" href=\"/LogFile\" target=\"blank\">LOG FILE</a>");

            builder.CloseElement();
        }
    }
}
