/*
 * Provides an on-screen keyboard for editing the parameter in UIState.CurrentEditParameter, with
 * letter keys for string parameters and numeric keys otherwise. OnParametersSet loads the
 * parameter's text and key set. Key presses build WorkingText with multi-tap keys, where repeated
 * presses of the same key within a second cycle through its characters. The "!" key cancels and
 * "$" confirms through UIState.FinishEditing, and both then raise OnClose. The input box is also
 * bound, so typed text updates WorkingText directly.
 */
using CfpFrontEnd.Tools;
using CfpLibrary.Parameters;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CfpFrontEnd.Components
{
    public class TextEditor : ComponentBase
    {
        [Inject]
        private UIState UIState { get; set; } = null!;

        [Parameter]
        public EventCallback OnClose { get; set; }

        private string WorkingText { get; set; } = "";
        /// <summary>
        /// Numeric keys until OnParametersSet picks a set. Letter keys are used only for
        /// String parameters.
        /// </summary>
        private KeyDef[] _keys = KeyDef.NumKeys;

        /// <summary>
        /// Position, within the active key's Action string, of the character last appended.
        /// </summary>
        private int _keySequenceIndex = 0;
        /// <summary>
        /// The multi-tap key currently cycling, or null when the next press must start a new
        /// character.
        /// </summary>
        private KeyDef? _activeKey;
        /// <summary>
        /// Starts at the default DateTime, so the first press always counts as more than a second
        /// after it.
        /// </summary>
        private DateTime _lastKeypress;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "text-edit-grid");

            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "id", "text-edit-text");
            builder.AddAttribute(4, "type", "text");
            builder.AddAttribute(5, "autofocus");
            builder.AddAttribute(6, "value", BindConverter.FormatValue(WorkingText));
            // The binder writes typed text back to WorkingText; these edits leave _activeKey as it
            // was.
            builder.AddAttribute(7, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => WorkingText = value, WorkingText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenComponent<TouchButton>(9);
            builder.AddAttribute(10, "id", "text-edit-back");
            builder.AddAttribute(11, "class", "text-del-button fa fa-arrow-left");
            builder.AddAttribute(12, "OnTouch", EventCallback.Factory.Create<PointerEventArgs>(this, BackSpace));
            builder.CloseComponent();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "text-key-holder");
            foreach (KeyDef key in _keys)
            {
                builder.OpenComponent<TouchButton>(16);
                builder.AddAttribute(17, "style", key.StyleText);
                builder.AddAttribute(18, "class", key.ClassName);
                // The lambda captures the foreach variable, which C# makes fresh on each pass, so
                // each button sends its own key.
                builder.AddAttribute(19, "OnTouch", EventCallback.Factory.Create<PointerEventArgs>(this, () => KeyPress(key)));
                builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => content.AddContent(21, key.Label)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            CfpParameter? editParameter = UIState.CurrentEditParameter;

            if (editParameter != null)
            {
                // Only String parameters get letter keys; every other type gets numeric keys.
                if (editParameter.Type == ParameterType.String)
                {
                    _keys=KeyDef.LetterKeys;
                }
                else
                {
                    _keys = KeyDef.NumKeys;
                }

                // A null StringValue throws here instead of starting an empty edit. With no edit
                // parameter, the keys and text keep their previous values.
                WorkingText = editParameter.StringValue ?? throw new NullReferenceException("editParameter.StringValue should not be null in editor");

            }


            base.OnParametersSet();
        }

        private void BackSpace()
        {

            _lastKeypress = DateTime.UtcNow;
            // The next press starts a new character, even on the key last used.
            _activeKey = null;

            if (!string.IsNullOrEmpty(WorkingText))
            {
                WorkingText = WorkingText[..^1];
                StateHasChanged();
            }
        }
        /// <summary>
        /// Sends the text with true to confirm; the "!" key instead sends an empty string with
        /// false.
        /// </summary>
        private async Task OK()
        {
            await UIState.FinishEditing(WorkingText ?? "", true);
            await OnClose.InvokeAsync();
        }

        private async Task KeyPress(KeyDef key)
        {

            string newText = WorkingText; // Local copy to be modified

            DateTime now = DateTime.UtcNow; 

            // A pause of a second or more ends any multi-tap sequence, so the same key then starts
            // a new character.
            if ((now - _lastKeypress).TotalMilliseconds >= 1000) 
            {
                _activeKey=null;
            }
            _lastKeypress = now;

            if (key.Action=="!")
            {
                await UIState.FinishEditing("", false);
                await OnClose.InvokeAsync();
            }
            else if (key.Action == "$")
            {
                await OK();
            }
            else
            {
                // Single-character keys simply append their character, and end any multi-tap
                // sequence.
                if (key.Action.Length == 1)
                {
                    _keySequenceIndex = 0; // not that it matters, not sequential
                    _activeKey = null;
                }
                else
                {
                    // Example with Action "abc": the first press appends 'a'. A second press
                    // within a second replaces it with 'b', a third with 'c', and a fourth wraps
                    // back to 'a'.
                    if (key == _activeKey)
                    {
                        _keySequenceIndex++;
                        _keySequenceIndex %= key.Action.Length; // Let it wrap around

                        // Remove print version of key
                        newText = newText[..^1]; 
                    }
                    else
                    {
                        _keySequenceIndex = 0;
                    }
                    _activeKey = key;
                }

                WorkingText = newText + key.Action[_keySequenceIndex];
                StateHasChanged();
            }
        }



    }
}
