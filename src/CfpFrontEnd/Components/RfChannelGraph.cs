/*
 * Draws one RF channel block: a title, one or two level bars with SNR readings, a horizontal fibre
 * loss bar, and a lower title that gains an alarm suffix when IsFaulty is set. The computed
 * properties read the bars and SNR texts live from the receiver device parameters on every render,
 * using ChannelL and ChannelU as channel indices. DualPed chooses between a lower and upper pair
 * of half-width graphs and a single full-width graph for the lower channel only.
 */
using CfpLibrary.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CfpFrontEnd.Tools;

namespace CfpFrontEnd.Components
{
    public class RfChannelGraph : UpdatingComponent
    {
        [Parameter]
        public string? Class { get; set; }

        [Parameter]
        public bool DualPed { get; set; }

        [Parameter]
        public string? UpperTitle { get; set; }
        [Parameter]
        public string? LowerTitle { get; set; }

        [Parameter]
        public int ChannelL { get; set; }
        [Parameter]
        public int ChannelU { get; set; }

        [Parameter]
        public int GraphPercentage { get; set; }

        [Parameter]
        public bool IsFaulty { get; set; }

        [Inject]
        private EpsilonSystem EpsilonSystem { get; set; } = null!;

        /// <summary>
        /// Each access reads the receiver parameter again, so the values are current as of the
        /// render that uses them.
        /// </summary>
        private string SnrL { get { return GetSnr(ChannelL).ToString(); } }
        private string SnrU { get { return GetSnr(ChannelU).ToString(); } }

        private string LabelL { get { return "L"; }}
        private string LabelU { get { return "U"; } }

        private int GraphL { get { return GetBarHeight(ChannelL); } }
        private int GraphU { get { return GetBarHeight(ChannelU); } }

        /// <summary>
        /// Scaled so that a 100 percent value fills 95 percent of the width; a value of 50 gives
        /// "width: 47.5%".
        /// </summary>
        private string LossGraphWidthStyle { get { return $"width: {GraphPercentage * 0.95}%"; } }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Class);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rf-title");
            builder.AddContent(4, UpperTitle);
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "rf-graph-box");
            // In single mode ChannelU is never read.
            if (DualPed)
            {
                builder.OpenComponent<IfGraph>(8);
                builder.AddAttribute(9, "Class", "half-width-graph");
                builder.AddAttribute(10, "Label", LabelL);
                builder.AddAttribute(11, "SNR", SnrL);
                builder.AddAttribute(12, "BarHeightPercent", GraphL);
                builder.CloseComponent();

                builder.OpenComponent<IfGraph>(14);
                builder.AddAttribute(15, "Class", "half-width-graph");
                builder.AddAttribute(16, "Label", LabelU);
                builder.AddAttribute(17, "SNR", SnrU);
                builder.AddAttribute(18, "BarHeightPercent", GraphU);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<IfGraph>(19);
                builder.AddAttribute(20, "Class", "full-width-graph");
                builder.AddAttribute(21, "Label", LabelL);
                builder.AddAttribute(22, "SNR", SnrL);
                builder.AddAttribute(23, "BarHeightPercent", GraphL);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "rf-fibre-loss flex items-center");
            builder.AddMarkupContent(27, "<div class style=\"background-color: silver; width: 4px; height: 100%;\"></div>\r\n        ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "rf-fibre-loss-bar");
            builder.AddAttribute(30, "style", LossGraphWidthStyle);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "if-title");
            builder.AddContent(34, LowerTitle);
            if (IsFaulty)
            {
                builder.AddMarkupContent(35, "<span> - ALARM</span>");
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // Called on each parameter set, not once in OnInitialized as in the other updating
            // components here.
            EnableUpdates();
        }

        /// <summary>
        /// The channel index becomes a letter suffix counted from 'a': index 0 reads "snra" and
        /// index 7 reads "snrh".
        /// </summary>
        private int GetSnr(int channelIndex)
        {
            char channelChar = (char)('a' + channelIndex);
            return EpsilonSystem.ReceiverDevice.GetParameter("snr" + channelChar).IntValue;
        }

        private int GetRF(int channelIndex)
        {
            char channelChar = (char)('a' + channelIndex);
            return EpsilonSystem.ReceiverDevice.GetParameter("din" + channelChar).IntValue;
        }

        /// <summary>
        /// Maps the "din" reading linearly from -100 (empty) to -20 (full) and clamps it to 0..100.
        /// Example: -60 gives (-60+100)/80 = 0.5, so 50; -10 gives 1.25, clamped to 100; -110 gives
        /// 0. The cast truncates, so -61 gives 48.75 and then 48.
        /// </summary>
        private int GetBarHeight(int channelIndex)
        {
            int rfUpper = -20;
            int rfLower = -100;
            double percent = (double)(GetRF(channelIndex) - rfLower) / (rfUpper - rfLower);
            return (int)(Math.Max(0, Math.Min(1, percent)) * 100);
        }
    }

}
