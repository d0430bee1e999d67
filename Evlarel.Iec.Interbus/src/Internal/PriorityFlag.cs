namespace Evlarel.Iec.Interbus.Internal
{
   /// <summary>
   /// Priority of a PCP request, sent as its invoke id; PCP_WRITE sends 0 for the same request.
   /// </summary>
   public enum PriorityFlag : int
   {
   LowPriority= 0

   }
}
