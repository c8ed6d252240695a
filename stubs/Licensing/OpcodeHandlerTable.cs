// Stand-in for the code-virtualisation runtime's entry (OpcodeHandlerTable), not in the tree: the
// virtualised methods behind AssemblyBridge, ValueWatcher and LicenseDialogController, and the
// interpreter that runs them, are absent. No method runs: every call is refused, so no licence
// decision behind it is ever made.
using System;
using System.IO;

internal sealed class OpcodeHandlerTable
{
    public OpcodeHandlerTable(ValueTable opcodes)
    {
    }

    public object Execute(Stream code, string id, object[] args, Type[] typeArgs, Type[] methodArgs)
    {
        throw new NotSupportedException("The licensing runtime is not available.");
    }
}
