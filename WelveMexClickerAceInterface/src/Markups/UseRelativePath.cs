/*
 * Declares three marker attributes that carry no data; AttributeUsage limits the first to classes
 * and the other two to properties.
 */
using System;

namespace WelveMex.ClickerAce.Interface.Markups
{
    ///<summary>Record 직속 속성재정의</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class UseRelativePathRecordAttribute : Attribute
    {
        public UseRelativePathRecordAttribute()
        {
        }
    }

    /// <summary>
    /// Property-only marker; since it has no fields, its presence alone is the signal.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RelativePathAttribute : Attribute
    {
        public RelativePathAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class UseRelativePathAttribute : Attribute
    {
        public UseRelativePathAttribute()
        {
        }
    }
}
