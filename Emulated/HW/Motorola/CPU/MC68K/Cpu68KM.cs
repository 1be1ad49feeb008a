/*
 * Declares a class that holds no state and has only an empty parameterless constructor.
 */
namespace Emulated.HW.Motorola.CPU.MC68K
{
   public class Cpu68KM
   {
      public Cpu68KM()
      {
      }
   }
}
