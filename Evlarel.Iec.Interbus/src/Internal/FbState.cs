#region Using directives

using System;
using System.Iec61131Lib;
using Iec61131.Engineering.Prototypes.Attributes;  //for all attributes exclude AsAttribute attributes
using Iec61131.Engineering.Prototypes.Common;      //for Asattributes
using Iec61131.Engineering.Prototypes.Conversions; //for ConversionsInformationAttribute class
using Iec61131.Engineering.Prototypes.Functions;   //for FunctionInformationAttribute class
using Iec61131.Engineering.Prototypes.Methods;     //for Method attributes 
using Iec61131.Engineering.Prototypes.Pragmas;     //for Pragma attributes 
using Iec61131.Engineering.Prototypes.Types;       //for Type attributes
using Iec61131.Engineering.Prototypes.Variables;   //for Variable attributes 

#endregion
namespace Evlarel.Iec.Interbus.Internal
{
   /// <summary>
   /// Function block states; Error is left only after a DCG change.
   /// </summary>
   public enum FbState : int
   {
   Init= 0,
   Idle= 1,
   Waiting= 2,
   Done= 3,
   Error= 4

   }
}
