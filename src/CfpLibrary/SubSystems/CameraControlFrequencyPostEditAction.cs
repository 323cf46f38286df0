/*
 * Asks for confirmation when a camera control frequency is being set equal to the transmit
 * frequency of the other RF-over-fibre module passed in. Yes applies the edit and No skips it.
 */
using CfpLibrary.Parameters;

namespace CfpLibrary.SubSystems;

internal class CameraControlFrequencyPostEditAction : IParameterPostEditAction
{
    private readonly RFOverFibreModule _otherModule;

    public CameraControlFrequencyPostEditAction(RFOverFibreModule otherModule)
    {
        _otherModule = otherModule;
    }

    /// <summary>
    /// Returns null, meaning no prompt, when either value fails to parse. The match uses exact
    /// float equality, so "100" and "100.0" count as the same frequency.
    /// </summary>
    public string? Message(CfpParameter parameter, string newValue)
    {
        float newFreq = 0.0f;
        float curFreq = 0.0f;
        try
        {
            newFreq = float.Parse(newValue);
        }
        catch (FormatException)
        {
            return null;
        }

        try
        {
            curFreq = float.Parse(_otherModule.TransmitFrequencyParameter.StringValue);
        }
        catch (FormatException)
        {
            return null;
        }

        if (newFreq == curFreq)
        {
            return "The two camera control frequencies are the same.  Are you sure this is OK?";
        }

        return null;
    }

    public MessageBoxButtons MessageButtons => MessageBoxButtons.YesNo;

    public Task<PostEditResult> OnYes(CfpParameter parameter, string newValue)
    {
        return Task.FromResult(PostEditResult.UpdateParameter);
    }
    
    public Task<PostEditResult> OnNo(CfpParameter parameter)
    {
        return Task.FromResult(PostEditResult.SkipUpdate);
    }
}
