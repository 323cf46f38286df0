/*
 * Defines on-screen keypad buttons, each with a display label, a CSS grid placement exposed
 * through StyleText, an action string and optional CSS classes; two static layouts give a numeric
 * pad and a letter pad.
 */
namespace CfpFrontEnd.Tools;

class KeyDef
{
    public string Label { get; }

    public KeyDef(string label, string area, string action, string? className = default)
    {
        Label = label;
        _area = area;
        Action = action;
        ClassName = className;
    }

    public string Action { get; }
    public string? ClassName { get; }

    /// <summary>
    /// The area is a CSS grid-area value in row / column form, so "2 / 3" places the key in row 2,
    /// column 3.
    /// </summary>
    public string StyleText => $"grid-area: {_area}";

    private readonly string _area;

    /// <summary>
    /// Digits 1 to 9 fill columns 2 to 4 of rows 1 to 3, with 0 at row 1, column 1; the last two
    /// keys have empty labels, draw icons from their classes and send "$" (ok) and "!" (cancel).
    /// </summary>
    public static readonly KeyDef[] NumKeys = new KeyDef[]
    {
            new KeyDef("0", "1 / 1", "0"),
            new KeyDef("1", "1 / 2", "1"),
            new KeyDef("2", "1 / 3", "2"),
            new KeyDef("3", "1 / 4", "3"),
            new KeyDef("4", "2 / 2", "4"),
            new KeyDef("5", "2 / 3", "5"),
            new KeyDef("6", "2 / 4", "6"),
            new KeyDef("7", "3 / 2", "7"),
            new KeyDef("8", "3 / 3", "8"),
            new KeyDef("9", "3 / 4", "9"),
            new KeyDef(".", "3 / 5", "."),
            new KeyDef("", "3 / 6", "$", "text-edit-ok fa fa-check-circle"),
            new KeyDef("", "3 / 1", "!", "text-edit-cancel fa fa-times-circle"),
    };

    /// <summary>
    /// Same grid as NumKeys but without the decimal point; each label puts the digit above its
    /// letters across a line break, and the action lists the letters followed by the digit.
    /// </summary>
    public static readonly KeyDef[] LetterKeys = new KeyDef[]
    {
            new KeyDef("0", "1 / 1", "0"),
            new KeyDef("1", "1 / 2", "1"),
            new KeyDef("2\r\nABC", "1 / 3", "ABC2"),
            new KeyDef("3\r\nDEF", "1 / 4", "DEF3"),
            new KeyDef("4\r\nGHI", "2 / 2", "GHI4"),
            new KeyDef("5\r\nJKL", "2 / 3", "JKL5"),
            new KeyDef("6\r\nMNO", "2 / 4", "MNO6"),
            new KeyDef("7\r\nPQRS", "3 / 2", "PQRS7"),
            new KeyDef("8\r\nTUV", "3 / 3", "TUV8"),
            new KeyDef("9\r\nWXYZ", "3 / 4", "WXYZ9"),
            new KeyDef("", "3 / 6", "$", "text-edit-ok fa fa-check-circle"),
            new KeyDef("", "3 / 1", "!", "text-edit-cancel fa fa-times-circle"),
    };
}
