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
   /// Connect-service request kinds; None means no request.
   /// </summary>
   public enum PcpConnectServiceType : int
   {
   None= 0,
   Initiate= 1,
   Abort= 2

   }
}
