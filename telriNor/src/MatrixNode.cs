/*
 * Abstract XML document node that holds a settable string label, with each subclass supplying its
 * matrix.
 */
using Microsoft.Xna.Framework;

/// <summary>
/// 封装带标签的矩阵节点。
/// </summary>
internal abstract class MatrixNode : XmlDocumentBase {
    private string label;

    /// <summary>
    /// Each subclass decides how the matrix is produced; this base stores only the label.
    /// </summary>
    public abstract Matrix GetMatrix();

    public string GetLabel() {
        return label;
    }

    public void SetLabel(string value) {
        label = value;
    }
}
