/*
 * States shared by the state machines of the Axioline function blocks.
 */
namespace Evlarel.Iec.Axioline
{
  public enum FbState
  {
    Init = 0,
    Idle = 1,
    Waiting = 2,
    Done = 3,
    Error = 4
  }
}
