using System;

namespace WelveMex.ClickerAce.Core
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Runs the action on the object and returns the object, for configuring it in one expression.
        /// </summary>
        public static T AndAlso<T>(this T self, Action<T> action)
        {
            action(self);
            return self;
        }
    }
}
