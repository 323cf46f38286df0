using CfpFrontEnd.Tools;
using CfpLibrary.Hardware;
using CfpLibrary.Hosting;
using CfpLibrary.SubSystems;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net;

namespace CfpFrontEnd.Pages
{
    /// <summary>
    /// Shows the decoder's preview image, rebuilt on each update, and a BARS button that shows the
    /// test pattern only while it is held.
    /// </summary>
    [Route("/preview")]
    [Layout(typeof(Components.MainLayout))]
    public class Preview : UpdatingComponent, IDisposable
    {
        [Inject] private IHardwareManager Hardware { get; set; }
        [Inject] private EpsilonSystem EpsilonSystem { get; set; }

        private bool _offerBarsButton;
        /// <summary>
        /// Stays IPAddress.None until OnInitialized reads the unit's address.
        /// </summary>
        private IPAddress _publicIpAddress = IPAddress.None;

        // Note.  As the static preview image is refreshed at intervals, the src attribute may change on each BuildRenderTree call
        // In some cases, the html5 img tag will not refresh the image with a new source attribute
        // To fix this we append a query part to the url, as follows http://<ip>:<port>/relative/path/to/image/file.jpg?query
        // Although we don't need an actual query on the http server side, adding one seems to break the image caching mechanism on the client side,
        // so it always shows the latest version.
        private string ImageSource
        {
            get 
            {
                DorrivioDecoder dev = EpsilonSystem.DecoderDevice;
                UriBuilder imageUrl;
                // The "preview" parameter gives the image path relative to the decoder's web root.
                string relativePath = dev.GetParameter("preview").StringValue;
                
                if (relativePath.Length < 1) // default to sts file name
                    relativePath = "sts/preview.bmp"; 
                
                if (UIState.RunningOnFrontPanel) // Img.Source not relative on CFP
                {
                    // On the front panel the image is always fetched from localhost port 5002,
                    // whatever the decoder's web port is.
                    string path = "http://localhost:5002/";
                    path += relativePath;
                    imageUrl = new UriBuilder(path);
                }
                else
                {
                    // In a browser the host is the unit's address and the port is the decoder's
                    // web port.
                    imageUrl = new UriBuilder("http", _publicIpAddress.ToString(), dev.WebInterfacePort, relativePath);
                }

                // The value changes on every render, for example "...sts/preview.bmp?123456".
                // TickCount can be negative after wrapping, which still yields a distinct query.
                imageUrl.Query = Environment.TickCount.ToString();
                return imageUrl.ToString();
            }
        }

        protected override void OnInitialized()
        {
            _publicIpAddress = Hardware.GetCfpAddress();
            // Read once per page visit; a later change in bar support is not picked up until the
            // page is reopened.
            _offerBarsButton = EpsilonSystem.DecoderDevice.SupportsBars;
            EnableUpdates();
            base.OnInitialized();
        }

        private void BarsOn()
        {
            SetBars(true);
        }

        private void BarsOff()
        {
            SetBars(false);
        }

        private void SetBars(bool enableBars)
        {
            // Only a DorrivioDecoder150 gets the "vsdio" option set (1 = bars, 0 = normal). Any
            // other decoder is left untouched.
            if (EpsilonSystem.DecoderDevice is DorrivioDecoder150 decoder)
                decoder.GetParameter("vsdio").SetOption(enableBars ? 1 : 0);
        }

        public override void Dispose()
        {
            // Turns bars off when leaving the page, so a button still held down does not leave the
            // test pattern running.
            SetBars(false);
            base.Dispose();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "misc-grid");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "misc-body");
            builder.OpenElement(4, "img");
            builder.AddAttribute(5, "id", "preview-image");
            builder.AddAttribute(6, "class", "preview-image");
            builder.AddAttribute(7, "src", ImageSource);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n    ");

            builder.OpenComponent<Components.TouchNavButton>(9);
            builder.AddAttribute(10, "href", "");
            builder.AddAttribute(11, "class", "front-button home-button fa fa-home");
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\r\n    <div></div>\r\n    <div></div>");

            if (_offerBarsButton)
            {
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "front-button");
                builder.AddAttribute(15, "touch-action", "none");
                // Press turns bars on and release turns them off. A release that lands off the
                // button is not seen here, so bars then stay on until the next release on it or
                // until the page is disposed.
                builder.AddAttribute(16, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, BarsOn));
                builder.AddAttribute(17, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, BarsOff));
                builder.AddContent(18, "BARS");
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
