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
   /// FB status codes are written to ADD_ERROR; FbError goes in the first word, the specific reason
   /// in the second.
   /// </summary>
   public enum IbStatusCode : int
   {
   None= 0,
   WrongTypePartner= 4,
   WrongTypeVar1= 8,
   WrongTypeSd1= 10,
   WrongTypeRd1= 12,
   InvalidPartnerValue= 3,
   InvalidDataAmount= 9,
   Rd1BufferTooSmall= 11,
   Timeout= 14,
   InternalError= 15,
   WrongDataType= 2451,
   FbError= 2480

   }
}
