/*
 * Defines an exception whose message is optional and defaults to empty.
 */
namespace SerialLibrary;

public class SemaphoreAcquisitionException : Exception  
{  
	public SemaphoreAcquisitionException(string message = "") : base(message) 
	{  
	}  
}  
