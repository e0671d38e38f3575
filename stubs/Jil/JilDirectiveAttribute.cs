// Stands in for Jil.JilDirectiveAttribute: names the JSON member a property or field is read from and written to.
using System;

namespace Jil
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class JilDirectiveAttribute : Attribute
    {
        public JilDirectiveAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
