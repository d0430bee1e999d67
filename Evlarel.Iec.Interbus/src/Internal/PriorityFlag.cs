namespace Evlarel.Iec.Interbus.Internal
{
   /// <summary>
   /// Priority of a PCP request, sent as its invoke id by PCP_READ and PCP_WRITE.
   /// </summary>
   public enum PriorityFlag : int
   {
   LowPriority= 0

   }
}
