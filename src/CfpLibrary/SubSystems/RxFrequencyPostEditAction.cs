/*
 * Edit follow-up that asks yes/no whether a newly edited frequency should also be applied to the
 * IDU's transmitter frequency parameter. On yes it copies the value there through SetValue, which
 * marks it for saving. Either answer lets the edit itself proceed.
 */
using CfpLibrary.Parameters;
using Serilog;

namespace CfpLibrary.SubSystems
{
    internal class RxFrequencyPostEditAction : IParameterPostEditAction
    {
        private readonly IduSubSystem _idu;

        public RxFrequencyPostEditAction(IduSubSystem idu)
        {
            _idu = idu;
        }

        public string Message(CfpParameter parameter, string newValue)
        {
            return "Do you want to try applying this frequency to your transmitter?";
        }

        public MessageBoxButtons MessageButtons => MessageBoxButtons.YesNo;

        public Task<PostEditResult> OnYes(CfpParameter parameter, string newValue)
        {
            // The value is copied as-is, with no range or format check here.
            _idu.TransmitterFrequencyParameter.SetValue(newValue);
            return Task.FromResult(PostEditResult.UpdateParameter);
        }

        public Task<PostEditResult> OnNo(CfpParameter parameter)
        {
            // Declining still returns UpdateParameter, so only the transmitter copy is skipped.
            return Task.FromResult(PostEditResult.UpdateParameter);
        }
    }
}
