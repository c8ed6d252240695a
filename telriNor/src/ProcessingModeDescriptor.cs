/*
 * Pairs each license edition with the type that handles document processing for it, and creates
 * that handler by reflection. An edition with no entry falls back to the None descriptor, whose
 * null type yields no processor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

internal sealed class ProcessingModeDescriptor
{
    public readonly AssemblyBridge.LicenseEdition Mode;
    public readonly Type ProcessorType;

    public ProcessingModeDescriptor(AssemblyBridge.LicenseEdition mode, Type processorType)
    {
        this.Mode = mode;
        this.ProcessorType = processorType;
    }

    public static readonly ProcessingModeDescriptor NoneDescriptor = new ProcessingModeDescriptor(AssemblyBridge.LicenseEdition.None, null);
    public static readonly ProcessingModeDescriptor ExpressDescriptor = new ProcessingModeDescriptor(AssemblyBridge.LicenseEdition.Express, typeof(ExportFormatHandler));
    public static readonly ProcessingModeDescriptor BasicDescriptor = new ProcessingModeDescriptor(AssemblyBridge.LicenseEdition.Basic, typeof(ExportPolicy));
    public static readonly ProcessingModeDescriptor StandardDescriptor = new ProcessingModeDescriptor(AssemblyBridge.LicenseEdition.Standard, typeof(StandardEditionHandler));
    /// <summary>
    /// Declared after the four descriptors because static fields initialize in textual order;
    /// declared earlier, it would hold nulls.
    /// </summary>
    private static readonly IEnumerable<ProcessingModeDescriptor> AllDescriptors = new[] { NoneDescriptor, ExpressDescriptor, BasicDescriptor, StandardDescriptor };

    public static ProcessingModeDescriptor FindByMode(AssemblyBridge.LicenseEdition mode)
    {
        foreach (ProcessingModeDescriptor descriptor in AllDescriptors)
        {
            if (descriptor.Mode == mode)
            {
                return descriptor;
            }
        }
        return NoneDescriptor;
    }

    public IDocumentIo CreateProcessor(IConfigStore config)
    {
        // The None descriptor, and any unmatched edition routed to it, produces null.
        if (this.ProcessorType == null)
        {
            return null;
        }
        // The handler type must have a public constructor taking exactly one IConfigStore, and the
        // config is passed as its only argument.
        ConstructorInfo constructor = this.ProcessorType.GetConstructor(new[] { typeof(IConfigStore) });
        object[] arguments = new object[] { config };
        return (IDocumentIo)constructor.Invoke(arguments);
    }
}
