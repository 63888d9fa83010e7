/*
 * Declares an initialization hook whose static method, marked to run during initialization, has an
 * empty body.
 */
using Dralenex.System;

namespace Dralenex.Compose
{
   public sealed class Initializer
   {
      [InvokeDuringInitialization()]
      public static void Initialize()
      {}
   }
}
