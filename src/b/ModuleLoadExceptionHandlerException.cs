/*
 * Load failure raised when cleanup throws after the original error. InnerException holds the
 * original failure and NestedException holds the cleanup one. ToString prints both between start
 * and end markers. The serialization pair stores NestedException under that same key so it
 * survives a round trip.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace b;

[Serializable]
internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
	private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

	private Exception nestedException;

	public Exception NestedException
	{
		get
		{
			return nestedException;
		}
		set
		{
			nestedException = value;
		}
	}

	protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
		NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
	}

	public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
		: base(message, innerException)
	{
		NestedException = nestedException;
	}

	public override string ToString()
	{
		string inner = InnerException != null ? InnerException.ToString() : string.Empty;
		string nested = NestedException != null ? NestedException.ToString() : string.Empty;
		// Placeholders 0 to 3 take the type, Message, the primary text and the nested text. A
		// missing exception prints as an empty section.
		return string.Format(formatString, new object[4]
		{
			GetType(),
			Message ?? string.Empty,
			inner ?? string.Empty,
			nested ?? string.Empty
		});
	}

	[SecurityCritical]
	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("NestedException", NestedException, typeof(Exception));
	}
}
