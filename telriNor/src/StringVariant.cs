/*
 * Evaluator value that holds a string. It accepts only String sources, and Object sources whose
 * stored value casts to string, and it copies both the text and the value type on Clone.
 */
using System;

internal sealed class StringVariant : EvalValue
{
    private string text;
    public string GetText() { return text; }
    public void SetText(string value) { text = value; }

    public override object GetValue()
    {
        return GetText();
    }

    public override void SetValue(object value)
    {
        // A non-string value throws InvalidCastException. A null is stored as null.
        SetText((string)value);
    }

    public override ValueKind Evaluate()
    {
        return ValueKind.String;
    }

    public override EvalValue Combine(EvalValue pSourceUnit)
    {
        // The value type is copied before the text. This instance is changed and returned.
        SetValueType(pSourceUnit.GetValueType());
        switch (pSourceUnit.Evaluate())
        {
            case ValueKind.String:
                SetText(((StringVariant)pSourceUnit).GetText());
                break;
            case ValueKind.Object:
                SetText((string)((ObjectRefValue)pSourceUnit).GetStoredValue());
                break;
            default:
                // Numeric and every other kind throw, with no conversion to text.
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    public override EvalValue Clone()
    {
        var copyInstance = new StringVariant();
        copyInstance.SetText(text);
        copyInstance.SetValueType(GetValueType());
        return copyInstance;
    }
}
