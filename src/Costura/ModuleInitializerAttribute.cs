namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this attribute; the compiler needs only its name to run AssemblyLoader.Attach
    /// before any other code of the exe.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
