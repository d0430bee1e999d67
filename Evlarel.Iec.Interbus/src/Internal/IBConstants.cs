namespace Evlarel.Iec.Interbus.Internal
{
   /// <summary>
   /// ADD_ERROR holds two status words: the main code and the additional code.
   /// </summary>
   public static class IBConstants
   {
   public const int ADD_ERROR_LENGTH_WORD = 2;
   }
}
