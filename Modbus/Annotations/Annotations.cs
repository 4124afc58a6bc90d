using System;

namespace Modbus.Annotations
{
    /// <summary>
    /// Marks a method that raises PropertyChanged for the property named by its argument (a hint
    /// for code analysis; it has no effect at run time).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
