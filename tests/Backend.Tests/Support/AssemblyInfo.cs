using Xunit;

// The parts share one registry key and one database: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    // The settings key is there before any part opens it, as an installed system has it: 004's MPF opens it once, when the class is
    // first used, and on a fresh registry would keep null for the whole test run.
    static class SettingsKey
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Make() => Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\IxteRex\BOCServer").Dispose();
    }
}

namespace System.Runtime.CompilerServices
{
    // net48 lacks it; the compiler looks for it by name
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
