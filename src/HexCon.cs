/*
 * Converts between byte arrays and their two-digit hex text, in which each byte is followed by one
 * space.
 */
using System;

namespace CashDrawReceive
{
	/// <summary>
	/// Summary description for HexCon.
	/// </summary>
	internal class HexCon
	{
		public static string ByteToString(Byte[] InBytes)
		{
			string StringOut="";
            foreach (Byte InByte in InBytes)
                StringOut = StringOut + String.Format("{0:X2} ", InByte);
            
			return(StringOut);
		}

		public static Byte[] StringToByte(string InString)
		{
			
			string[] ByteStrings;
			ByteStrings=InString.Split(" ".ToCharArray());
			Byte[] ByteOut=new Byte[ByteStrings.Length-1];
			
            // Stops one short because text from ByteToString ends in a space; e.g. "0A FF " splits
            // into "0A", "FF" and an empty last item, giving two bytes.
            for (int i = 0; i < ByteStrings.Length - 1; i++) 
            {
                ByteOut[i] = System.Convert.ToByte(ByteStrings[i], 16);
			}
			
			return(ByteOut);
		}
	}
}
