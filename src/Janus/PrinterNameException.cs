using System;

namespace Janus
{
	/**
	 * The exception that is passed when a printer name has a duplicate relating to
	 * a new/incoming printer name.
	 */
	internal class PrinterNameException : System.Exception
	{	
		/**
		 * Creation of a Printer name exception with the given message.
		 * 
		 * @param message the message used to describe the erroneous problem at hand.
		 */
		public PrinterNameException(String message) : base(message)
		{
		}
	}
}
