/*
 * Bit flags for assembly status; values start at bit 1.
 */
using System;
namespace UnityEditor.Scripting.APIUpdater {
    [Flags]
    internal enum AssemblyStatus {
        None = 0,
        PublishesUpdaterConfigurations = 1 << 1,
        NoCyclesDetected = 1 << 2
    }
}
