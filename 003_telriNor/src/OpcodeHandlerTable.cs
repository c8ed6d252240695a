using System;
using System.IO;

/// <summary>
/// Entry to the virtualised methods: Execute runs the method with the given id from the code
/// resource. The virtualised code and its interpreter are not part of the source, so no method
/// runs and every call yields no result.
/// </summary>
internal sealed class OpcodeHandlerTable
{
    private readonly ValueTable opcodes;

    public OpcodeHandlerTable(ValueTable opcodes)
    {
        this.opcodes = opcodes;
    }

    public object Execute(Stream code, string id, object[] args, Type[] typeArgs, Type[] methodArgs)
    {
        return null;
    }
}
