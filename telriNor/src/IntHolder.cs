/*
 * Mutable holder for one int, exposed through a getter and a setter.
 */
using telriNor;

internal sealed class IntHolder
{
    private int value;
    public int GetValue() { return value; }
    public void SetValue(int value) { this.value = value; }
}
