using System;

namespace ValviVik.ATR.MachineManagement
{
    /// <summary>
    /// The name under which the kiosk shows a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
