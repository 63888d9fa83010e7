/*
 * Declares an empty static Initialize method marked with InvokeDuringInitializationAttribute.
 */
using Dralenex.System;

namespace Dralenex.Present
{
    public sealed class Initializer
    {
        [InvokeDuringInitializationAttribute]
        public static void Initialize()
        {
        }
    }
}
